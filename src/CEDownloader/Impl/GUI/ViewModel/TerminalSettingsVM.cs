/*
 * Binds the serial-port settings view to an ApplicationConfiguration and opens terminal windows.
 * Each Selected* property reads and writes the matching configuration field directly, while the
 * option lists are fixed observable instances. RefreshTerminalSettingsGui must be called after the
 * configuration changes so bindings read it again. OnOpenTerminal builds a Terminal, its window
 * and its TerminalWindowVM, shows the window, opens the terminal and records the window.
 * OnTerminalClosed and CloseOpenTerminals remove windows from that record under a lock on the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using CEDownloader.Impl.Configuration;
using System.Collections.ObjectModel;
using System.Windows;
using CEDownloader.Impl.TerminalImpl;

namespace CEDownloader.Impl.GUI.ViewModel
{
    public class TerminalSettingsVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TerminalSettingsVM(ApplicationConfiguration configuration)
        {
            this.currentConfiguration = configuration;

            // One delegate instance is created here and handed to every TerminalWindowVM, so each
            // window reports its closing back to OnTerminalClosed.
            terminalWindowClosedEvent = new Action<TerminalWindow>(this.OnTerminalClosed);

            OpenTerminalCommand = new DelegateCommand(OnOpenTerminal);
            OnPropertyChanged("OpenTerminalCommand");
        }

        #region Properties

        public DelegateCommand OpenTerminalCommand
        {
            get;
            set;
        }

        #region AvailableSerialPorts
        /// <summary>
        /// Each option list is created once and never replaced, so a bound combo box keeps the same
        /// source even when items change.
        /// </summary>
        public ObservableCollection<String> AvailableSerialPorts
        {
            get
            {
                return availableSerialPorts;
            }
        }
        #endregion
        #region SelectedSerialPort
        /// <summary>
        /// The selection is stored in the shared configuration rather than in this object, so other
        /// users of that configuration see the same port.
        /// </summary>
        public String SelectedSerialPort
        {
            get
            {
                return this.currentConfiguration.SelectedSerialPort;
            }
            set
            {
                this.currentConfiguration.SelectedSerialPort = value;
            }
        }
        #endregion
        #region SerialPortBaudRates
        public ObservableCollection<String> SerialPortBaudRates
        {
            get
            {
                return serialPortBaudRates;
            }
        }
        #endregion
        #region SelectedSerialPortBaudRate
        public String SelectedSerialPortBaudRate
        {
            get
            {
                return this.currentConfiguration.SelectedSerialPortBaudRate;
            }
            set
            {
                this.currentConfiguration.SelectedSerialPortBaudRate = value;
            }
        }
        #endregion
        #region SerialPortDataBits
        public ObservableCollection<String> SerialPortDataBits
        {
            get
            {
                return serialPortDataBits;
            }
        }
        #endregion
        #region SelectedSerialPortDataBits
        public String SelectedSerialPortDataBits
        {
            get
            {
                return this.currentConfiguration.SelectedSerialPortDataBits;
            }
            set
            {
                this.currentConfiguration.SelectedSerialPortDataBits = value;
            }
        }
        #endregion
        #region SerialPortParities
        public ObservableCollection<String> SerialPortParities
        {
            get
            {
                return serialPortParities;
            }
        }
        #endregion
        #region SelectedSerialPortParity
        public String SelectedSerialPortParity
        {
            get
            {
                return this.currentConfiguration.SelectedSerialPortParity;
            }
            set
            {
                this.currentConfiguration.SelectedSerialPortParity = value;
            }
        }
        #endregion
        #region SerialPortStopBits
        public ObservableCollection<String> SerialPortStopBits
        {
            get
            {
                return serialPortStopBits;
            }
        }
        #endregion
        #region SelectedSerialPortStopBits
        public String SelectedSerialPortStopBits
        {
            get
            {
                return this.currentConfiguration.SelectedSerialPortStopBits;
            }
            set
            {
                this.currentConfiguration.SelectedSerialPortStopBits = value;
            }
        }
        #endregion

        #endregion

        #region Private Functions

        #region OnOpenTerminal
        /// <summary>
        /// The order matters. The window and view model are wired to each other before the window
        /// is shown, and the terminal is opened only after the window is visible. The window is
        /// recorded last, so a failure at any earlier step never leaves it in the list.
        /// </summary>
        private void OnOpenTerminal(Object parameter)
        {
            try
            {
                // The terminal receives this settings object, presumably as its source for the
                // port parameters.
                Terminal ceTerminal = new Terminal(this);

                // Create a terminal window
                TerminalWindow terminalWindow = (TerminalWindow)WindowFactory.CreateWindow("TerminalWindow");
                TerminalWindowVM terminalWindowVM = new TerminalWindowVM(ceTerminal, terminalWindow, terminalWindowClosedEvent);

                // synchonize terminal and vm
                ceTerminal.TerminalWindow = terminalWindowVM; 
                
                // syncronize window and vm
                terminalWindow.DataContext = terminalWindowVM;

                // Places the new window against the right edge of the main window, top-aligned
                // with it. ActualWidth is the rendered width, so the main window must already be
                // laid out.
                terminalWindow.Top = Application.Current.MainWindow.Top;
                terminalWindow.Left = Application.Current.MainWindow.Left + Application.Current.MainWindow.ActualWidth;
                // The buffer size is passed as the string "2000" because the view model's property
                // is a string.
                terminalWindowVM.BufferSize = "2000";
                
                terminalWindow.Show();
                
                ceTerminal.Open();

                // syncronize selected port in terminal
                terminalWindowVM.SelectedSerialPort = this.SelectedSerialPort;

                openedTerminalWindows.Add(terminalWindow);
            }
            catch (SystemException ex)
            {
                MessageBox.Show(String.Format("Failed to open terminal Error: {0:s}", ex.Message), "Open Terminal failed");
            }
        }

        /// <summary>
        /// Closes every recorded terminal window and empties the record.
        /// </summary>
        public void CloseOpenTerminals()
        {
            lock (openedTerminalWindows)
            {
                // Iterates over a copy because closing a window can run OnTerminalClosed, which
                // removes entries from openedTerminalWindows. Enumerating the live list would then
                // fail.
                List<TerminalWindow> terminalWindows = new List<TerminalWindow>(openedTerminalWindows);
                foreach (TerminalWindow terminalWindow in terminalWindows)
                {
                    Action<TerminalWindow> closeTerminalWindow = new Action<TerminalWindow>(terminal => { terminal.Close(); });
                    // Dispatcher.Invoke runs Close on the UI thread and waits for it, so this
                    // method can be called from a non-UI thread.
                    Application.Current.Dispatcher.Invoke(closeTerminalWindow, terminalWindow);
                }
                // Clear drops any entry that a close callback did not already remove.
                openedTerminalWindows.Clear();
            }
        }
        #endregion

        #region RefreshTerminalSettingsGui

        /// <summary>
        /// Raises a change event for every option list and selection, so the view reads the current
        /// configuration values again. Call it after the configuration is loaded or replaced.
        /// </summary>
        public void RefreshTerminalSettingsGui()
        {
            this.OnPropertyChanged("AvailableSerialPorts");
            this.OnPropertyChanged("SelectedSerialPort");
            this.OnPropertyChanged("SerialPortDataBits");
            this.OnPropertyChanged("SelectedSerialPortDataBits");
            this.OnPropertyChanged("SerialPortStopBits");
            this.OnPropertyChanged("SelectedSerialPortStopBits");
            this.OnPropertyChanged("SerialPortParities");
            this.OnPropertyChanged("SelectedSerialPortParity");
            this.OnPropertyChanged("SerialPortBaudRates");
            this.OnPropertyChanged("SelectedSerialPortBaudRate");
        }

        #endregion

        #region OnPropertyChanged

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventArgs eventArgs = new PropertyChangedEventArgs(name);
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, eventArgs);
            }
        }
        #endregion

        #region OnTerminalClosed
        /// <summary>
        /// Called through terminalWindowClosedEvent. A window that is not in the list, for example
        /// after CloseOpenTerminals has cleared it, is ignored.
        /// </summary>
        private void OnTerminalClosed(TerminalWindow window)
        {
            lock (openedTerminalWindows)
            {
                if (openedTerminalWindows.Contains(window))
                {
                    openedTerminalWindows.Remove(window);
                }
            }
        }
        #endregion

        #endregion

        #region Private Members
        /// <summary>
        /// Holds the selected port settings. This view model keeps no copy of them.
        /// </summary>
        private ApplicationConfiguration currentConfiguration;
        private ObservableCollection<String> availableSerialPorts = new ObservableCollection<string>();
        private ObservableCollection<String> serialPortBaudRates = new ObservableCollection<string>();
        private ObservableCollection<String> serialPortDataBits = new ObservableCollection<string>();
        private ObservableCollection<String> serialPortParities = new ObservableCollection<string>();
        private ObservableCollection<String> serialPortStopBits = new ObservableCollection<string>();

        /// <summary>
        /// Terminal windows opened from this view model and not yet reported closed. The closing
        /// paths lock on this list itself.
        /// </summary>
        private List<TerminalWindow> openedTerminalWindows = new List<TerminalWindow>();
        private Action<TerminalWindow> terminalWindowClosedEvent;
        #endregion
    }
}
