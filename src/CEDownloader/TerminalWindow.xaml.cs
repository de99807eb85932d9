/*
 * Code-behind for a terminal-style text window. Once the window is shown, it takes its
 * TerminalWindowVM from DataContext and forwards key, text and close events to it, so those
 * handlers need OnShowWindow to have run first. Setting TerminalContent appends a chunk to the
 * terminal text box, and setting RemoveFromTerminalContent cuts characters from the end. Both
 * setters run their work through Dispatcher.Invoke on the UI thread. AutoScroll keeps the shown
 * text within the view model's BufferSize.
 */
using CEDownloader.Impl.GUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CEDownloader
{
    /// <summary>
    /// Logica di interazione per TerminalWindow.xaml
    /// </summary>
    public partial class TerminalWindow : Window
    {
        private TerminalWindowVM terminalViewModel;
        /// <summary>
        /// After a set returns, this holds the whole shown text, not the chunk that was set.
        /// </summary>
        private string terminalContent = string.Empty;
        private int countOfCharactersToRemove;

        public TerminalWindow()
        {
            InitializeComponent();
        }

        public void OnShowWindow(object o, System.EventArgs args)
        {
            // The cast throws if DataContext is not a TerminalWindowVM.
            terminalViewModel = (TerminalWindowVM)this.DataContext;
        }

        private void ClearTerminalContent(object sender, RoutedEventArgs e)
        {
            // Clears only the text box; terminalContent keeps its last value.
            terminalData.Clear();
        }

        private void KeyEvent(object sender, System.Windows.Input.KeyEventArgs e)
        {            
            terminalViewModel.KeyUpEvent(e.Key);            
        }

        private void TextEvent(object sender, System.Windows.Input.TextCompositionEventArgs t)
        {
            terminalViewModel.TextInputEvent(t.Text);
        }

        private void OnCloseTerminal(object sender,System.EventArgs e)
        {
            terminalViewModel.CloseTerminal();
        }

        public string TerminalContent
        {
            get { return terminalContent; }

            set
            {
                terminalContent = value;
                // Dispatcher.Invoke is synchronous, so the setter returns only after the text box
                // has been updated.
                Func<Object> call = ()=>
                {
                    AutoScroll();
                    return null;
                };
                this.Dispatcher.Invoke(call);
            }
        }

        public int RemoveFromTerminalContent
        {
            get { return countOfCharactersToRemove; }
            set
            {
                countOfCharactersToRemove = value;
                Func<Object> call = ()=>
                {
                    RemoveContent(countOfCharactersToRemove);
                    return null;
                };
                this.Dispatcher.Invoke(call);
            }
        }

        private void RemoveContent(int countBytes)
        {
            // Removes at most what is shown, e.g. all of it when the buffer size is larger.
            countBytes = Math.Min(countBytes, TerminalContent.Length);
            // Selects the last countBytes characters. For example, with a length of 50 and a count
            // of 5, characters 45 to 49 are selected.
            terminalData.SelectionStart = TerminalContent.Length - countBytes;
            terminalData.SelectionLength = countBytes;
            // TextBox.Cut removes the selection and also copies it to the clipboard.
            terminalData.Cut();
        }

        private void AutoScroll()
        {
            TerminalWindowVM terminalDataContext = (TerminalWindowVM)this.DataContext;
            int updatLength = terminalContent.Length;
            string currentContent = terminalData.Text;
            // If the BufferSize value cannot be converted to an int, Convert.ToInt32 throws here.
            int bufferSize = Convert.ToInt32(terminalDataContext.BufferSize);
            int currentContentSize = currentContent.Length;
            // Trims from the front so the kept text plus the new chunk is at most BufferSize; e.g.
            // buffer 100, shown 90, new 30 drops the first 20 shown characters. A chunk longer
            // than BufferSize replaces all shown text and is shown whole.
            if (updatLength + currentContentSize > bufferSize)
            {
                // The cap stops removal past the shown text. For example, with buffer 100, shown
                // 10 and new 150, the removal would be 60, so it is capped to 10.
                int removeIndex = Math.Min(updatLength + currentContentSize - bufferSize, currentContentSize);
                currentContent = currentContent.Remove(0, removeIndex);
            }
            terminalData.Text = currentContent.Insert(currentContent.Length, terminalContent);
            // Stores the whole shown text, so RemoveContent measures its removal against the shown
            // text.
            terminalContent = terminalData.Text;
            // Moves the caret after the last character before scrolling to the end.
            terminalData.SelectionStart = terminalContent.Length;
            terminalData.ScrollToEnd();
        }
    }
}
