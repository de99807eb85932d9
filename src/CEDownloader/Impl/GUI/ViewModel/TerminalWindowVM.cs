/*
 * Connects a terminal window to a Terminal. Typed text and a handful of special keys are turned
 * into single characters and passed to the terminal's KeyEvent. Display values, namely the content
 * and the count of characters to remove, are forwarded to the TerminalWindow itself. Buffer size,
 * serial port and height are plain notifying properties, and clearing uses the buffer size as the
 * number of characters to remove. CloseTerminal closes the terminal and then reports the window to
 * the handler supplied at construction.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using CEDownloader.Impl.TerminalImpl;

namespace CEDownloader.Impl.GUI.ViewModel
{
    public class TerminalWindowVM : INotifyPropertyChanged
    {
        // Members

        // UI Mainmodel, SerialTerminal and COMPort instance
        Terminal terminal;
        
        public DelegateCommand clearTerminalContent;

        // INPC

        public event PropertyChangedEventHandler PropertyChanged;
        private double terminalHeight;
        /// <summary>
        /// The view model writes terminal content and removal counts straight into this window
        /// instead of keeping its own copy.
        /// </summary>
        private TerminalWindow terminalWindow;
        private Action<TerminalWindow> terminalWindowClosed;

        public TerminalWindowVM(Terminal serialTerminal, TerminalWindow terminalWindow,
            Action<TerminalWindow> terminalWindowClosedHandler)
        {
            this.terminal = serialTerminal;
            this.terminalWindow = terminalWindow;
            this.terminalWindowClosed = terminalWindowClosedHandler;
            // Init list of commands that we are using
            ClearContentCommand = new DelegateCommand(OnClearContent);
            OnPropertyChanged("ClearContentCommand");
        }

        public void CloseTerminal()
        {
            // The terminal is closed before the owner is told, so the handler sees a window whose
            // terminal is already shut.
            terminal.Close();
            terminalWindowClosed(terminalWindow);
        }

        public void TextInputEvent(string text)
        {
            // Only the first character of the text is forwarded, and an empty string makes the
            // indexing throw.
            terminal.KeyEvent(text.ToCharArray()[0]);
        }

        public void KeyUpEvent(Key key)
        {
            // Keys without printable text are translated here, and any key not listed is ignored.
            switch (key)
            {
                case Key.Space:
                    terminal.KeyEvent(' ');
                    break;
                case Key.Return:
                    terminal.KeyEvent('\n');
                    break;
                case Key.Back:
                    terminal.KeyEvent('\b');
                    break;
                case Key.Escape:
                    // Character code 27 is the ASCII escape control character.
                    terminal.KeyEvent((char)27);
                    break;
                case Key.Home:
                    // Home sends a carriage return and End sends character code 12, not cursor
                    // movement.
                    terminal.KeyEvent('\r');
                    break;
                case Key.End:
                    terminal.KeyEvent((char)12);
                    break;
                case Key.Tab:
                    terminal.KeyEvent('\t');
                    break;
                default:
                    break;
            }
        }

        // Private

        private string bufferSize = "2000";
        private string selectedSerialPort = string.Empty;

        public DelegateCommand ClearContentCommand { get; set; }

        public string SelectedSerialPort
        {
            get { return selectedSerialPort; }
            set
            {
                selectedSerialPort = value;
                OnPropertyChanged("SelectedSerialPort");
            }
        }

        /// <summary>
        /// Kept as text for binding and converted only when clearing; the default "2000" becomes
        /// 2000.
        /// </summary>
        public string BufferSize
        {
            get { return bufferSize; }
            set
            {
                bufferSize = value;
                OnPropertyChanged("BufferSize");
            }
        }

        public string NextTerminalContent
        {
            // Passes through to the window without raising PropertyChanged, unlike
            // RemoveCharactersFromContent.
            get { return terminalWindow.TerminalContent; }
            set { terminalWindow.TerminalContent = value; }
        }

        public int RemoveCharactersFromContent
        {
            get { return terminalWindow.RemoveFromTerminalContent; }
            set
            {
                terminalWindow.RemoveFromTerminalContent = value;
                OnPropertyChanged("RemoveCharactersFromContent");
            }
        }

        public double TerminalHeight
        {
            get { return terminalHeight; }
            set
            {
                terminalHeight = value;
                OnPropertyChanged("TerminalHeight");
            }
        }

        // // // // // // // // // //
        // Commands of this viewmodel
        // // // // // // // // // //

        void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler eh = PropertyChanged;

            if (eh != null)
                eh(this, new PropertyChangedEventArgs(name));
        }

        // clear the "terminal" content by deleting a certain amount of entries
        void OnClearContent(object parameter)
        {
            // Convert.ToInt32 turns the default "2000" into 2000 removed characters, while a
            // non-numeric value such as "abc" throws FormatException.
            terminalWindow.RemoveFromTerminalContent = Convert.ToInt32(BufferSize);
        }
    }
}
