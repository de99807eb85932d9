/*
 * Backs the main window by wrapping two objects. A MainWindowModel performs the actual work, such
 * as starting the server or loading configurations, and an ApplicationConfiguration holds the
 * settings that several properties read and write directly. Command handlers call into the model
 * and then call UpdateMainWindowGuiControls, which re-raises PropertyChanged for every wrapped
 * setting, because those setters and several auto-properties never notify on their own. A single
 * flag records whether the server was started, so one command alternates between starting and
 * stopping it. Client transfer views are kept in an observable collection, and removal from it is
 * marshalled onto the UI dispatcher.
 */
using System;
using System.ComponentModel;
using CEDownloader.Impl.GUI.Model;
using System.Collections.ObjectModel;
using System.Windows;
using System.Diagnostics;
using CEDownloader.Impl.Configuration;

namespace CEDownloader.Impl.GUI.ViewModel
{
    // Class for handle commands in the GUI inside mainwindow
    public class MainWindowVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        // GUI Model: contains all background logic to run a tftpd application
        MainWindowModel mainWindowModel = null;
        // Backend: current configuration as part of the mainwindow model
        ApplicationConfiguration currentConfiguration;

        // Current server state
        bool serverState = false;

        // The "Mainwindow Model" contains the current setting, available configs and 
        // contains the logic methods for creating the backend application (the server).
        // The members represent the gui items of the main window only.
        public MainWindowVM(MainWindowModel model, ApplicationConfiguration configuration)
        {
            // The commands only capture handler methods, so creating them before the model and
            // configuration fields are set is harmless; those fields are first read when a command
            // runs.
            InitCommands();
            mainWindowModel = model;
            currentConfiguration = configuration;
            // These two auto-properties raise no notification here, so the values reach the view
            // when it first reads them or when UpdateMainWindowGuiControls announces them.
            StartButtonLabel = StringPool.Instance.StatusString(StatusStrings.Start);
            StartButtonCurrentImage = "/CEDownloader;component/Resources/dialog-ok.ico";
        }

        void InitCommands()
        {
            MakeDonationCommand = new DelegateCommand(OnMakeDonation);
            DisplayAboutWindowCommand = new DelegateCommand(OnDisplayAboutWindow);
            DisplayHelpWindowCommand = new DelegateCommand(OnDisplayHelpWindow);
            StartStopServerCommand = new DelegateCommand(OnStartStopServer);
            CloseApplicationCommand = new DelegateCommand(OnCloseApplication);
            SaveConfigurationCommand = new DelegateCommand(OnSaveConfiguration);
            SelectNewImageCommand = new DelegateCommand(OnSelectNewImage);
            ShowSelectedImageContent = new DelegateCommand(OnShowImageContent);
            LoadConfigurationCommand = new DelegateCommand(OnLoadConfiguration);
        }

        private ObservableCollection<String> availableConfiguration = new ObservableCollection<string>();
        // Currently selected configuration
        private string selectedConfiguration = string.Empty;

        /// <summary>
        /// Holds the client transfer views shown in the main window; entries are matched back to
        /// their ClientWindowVM through DataContext.
        /// </summary>
        private ObservableCollection<UIElement> transferViews = new ObservableCollection<UIElement>();

        // Text that is displayed on the upper left corner
        private string globalStatusMsg = string.Empty;

        /// <summary>
        /// Stays null until TerminalViewModel is assigned, and UpdateMainWindowGuiControls
        /// dereferences it, so it must be set before any refresh.
        /// </summary>
        TerminalSettingsVM terminalSettingsViewModel = null;

        public TerminalSettingsVM TerminalViewModel
        {
            get { return terminalSettingsViewModel; }
            set
            {
                terminalSettingsViewModel = value;
                OnPropertyChanged("TerminalViewModel");
            }
        }

        public void AddTransferWindow(FrameworkElement element)
        {
            // A null element is ignored rather than added.
            if (element == null)
                return;

            transferViews.Add(element);
            OnPropertyChanged("ClientViews");
        }

        public void RemoveTransferWindow(ClientWindowVM window)
        {
            // Only the first view whose DataContext is the given view model is removed; if none
            // matches, nothing changes.
            Action<ClientWindowVM> clientWindowClose = delegate(ClientWindowVM clientWindow)
            {
                foreach (FrameworkElement el in transferViews)
                {
                    if (el.DataContext == clientWindow)
                    {
                        transferViews.Remove(el);
                        OnPropertyChanged("ClientViews");
                        // Leaving the loop right after Remove is required, because continuing a
                        // foreach over a collection that has just changed throws
                        // InvalidOperationException.
                        break;
                    }
                }
            };

            // Dispatcher.Invoke runs the removal synchronously on the UI thread, which WPF
            // requires for a collection bound to controls, so callers on worker threads can use
            // this method.
            Application.Current.Dispatcher.Invoke(clientWindowClose, window);
        }

        public void UpdateMainWindowGuiControls()
        {
            // ImageFiles is replaced with a fresh copy of the configuration's list, so edits to it
            // do not reach the configuration until OnSaveConfiguration merges them back.
            ImageFiles = new ObservableCollection<string>(currentConfiguration.ImageFiles);
            OnPropertyChanged("ImageFiles");
            OnPropertyChanged("SelectedImageFile");
            OnPropertyChanged("CanShowSelectedImageContent");

            // Configurations and SelectedConfiguration are re-announced so that a name set by
            // OnLoadConfiguration shows up.
            OnPropertyChanged("Configurations");
            OnPropertyChanged("SelectedConfiguration");

            OnPropertyChanged("StartButtonLabel");

            // The setting wrappers write to the configuration without notifying, so this is where
            // the view learns of a changed or newly loaded configuration.
            OnPropertyChanged("LaunchImageAfterDownload");
            OnPropertyChanged("CloseClientViewAfterDownloadSucceeds");
            OnPropertyChanged("StartTransferAutomatically");
            OnPropertyChanged("EnableHighSpeedTransfer");
            OnPropertyChanged("TransferFirstPort");
            OnPropertyChanged("TransferLastPort");
            OnPropertyChanged("StartButtonLabel");
            OnPropertyChanged("StartButtonCurrentImage");

            // Terminal settings refresh through their own view model, which is why it must be
            // assigned first.
            terminalSettingsViewModel.RefreshTerminalSettingsGui();

        }

        public ObservableCollection<UIElement> ClientViews
        {
            get { return transferViews; }
        }

        public ObservableCollection<string> ImageFiles
        {
            get;
            set;
        }

        public string SelectedImageFile
        {
            // Reads and writes go straight to the configuration; the setter announces only
            // CanShowSelectedImageContent, not this property itself.
            get { return currentConfiguration.SelectedImageFile; }
            set
            {
                currentConfiguration.SelectedImageFile = value;
                OnPropertyChanged("CanShowSelectedImageContent");
            }
        }

        public bool CanShowSelectedImageContent
        {
            // Gives false for null or an empty name, and any non-empty name gives true.
            get { return (SelectedImageFile != null && SelectedImageFile.Length != 0); }
        }

        public string GlobalStatusMsg
        {
            get { return globalStatusMsg; }
            set
            {
                globalStatusMsg = value;
                OnPropertyChanged("GlobalStatusMsg");
            }
        }

        public string StartButtonCurrentImage
        {
            get;
            set;
        }

        public string StartButtonLabel
        {
            get;
            set;
        }

        // Stores the configuration names
        public ObservableCollection<string> Configurations
        {
            get
            {
                // Always returns the same collection instance, so the view can bind once and
                // follow its changes.
                return availableConfiguration;
            }
        }

        // Store the selected configuration
        public string SelectedConfiguration
        {
            get { return selectedConfiguration; }
            set
            {

                // No notification is raised here; OnLoadConfiguration relies on
                // UpdateMainWindowGuiControls to announce the new value.
                selectedConfiguration = value;
            }
        }

        // Just wraps the configuration externally
        public bool LaunchImageAfterDownload
        {
            // Getter and setter pass through to the configuration object handed to the
            // constructor, with no validation or notification.
            get { return currentConfiguration.LaunchImageAfterDownload; }
            set
            {
                currentConfiguration.LaunchImageAfterDownload = value;
            }
        }

        public bool CloseClientViewAfterDownloadSucceeds
        {
            get { return currentConfiguration.CloseClientViewAfterDownloadSucceeds; }
            set
            {
                currentConfiguration.CloseClientViewAfterDownloadSucceeds = value;
            }
        }

        public bool EnableHighSpeedTransfer
        {
            get { return currentConfiguration.EnableHighSpeedTransfer; }
            set
            {
                currentConfiguration.EnableHighSpeedTransfer = value;
            }
        }

        public bool StartTransferAutomatically
        {
            get { return currentConfiguration.StartTransferAutomatically; }
            set
            {
                currentConfiguration.StartTransferAutomatically = value;
            }
        }

        public string TransferFirstPort
        {
            // Ports are kept as strings, and no parsing or range check is done here.
            get { return currentConfiguration.TransferFirstPort; }
            set { currentConfiguration.TransferFirstPort = value; }
        }

        public string TransferLastPort
        {
            get { return currentConfiguration.TransferLastPort; }
            set { currentConfiguration.TransferLastPort = value; }
        }

        void OnPropertyChanged(string name)
        {
            var eventHandler = PropertyChanged;
            if (eventHandler != null)
                eventHandler(this, new PropertyChangedEventArgs(name));

        }

        #region Mainwindow Commands

        /* all GUI elements located in mainwindow commands are simple delegate commands */

        // Command to make a donation
        public DelegateCommand MakeDonationCommand
        {
            get;
            set;
        }

        // Command display about window
        public DelegateCommand DisplayAboutWindowCommand
        {
            get;
            set;
        }

        // Command that displays help window
        public DelegateCommand DisplayHelpWindowCommand
        {
            get;
            set;
        }

        // Command for loading image files
        public DelegateCommand LoadImageFilesCommand
        {
            get;
            set;
        }

        // Command for starting and stopping the server inside mainwindow
        public DelegateCommand StartStopServerCommand
        {
            get;
            set;
        }

        // Command for close the application inside mainwindow
        public DelegateCommand CloseApplicationCommand
        {
            get;
            set;
        }

        // Command for selecting a new image file
        public DelegateCommand SelectNewImageCommand
        {
            get;
            set;
        }

        // Command for storing a configuration inside mainwindow
        public DelegateCommand SaveConfigurationCommand
        {
            get;
            set;
        }

        // Command for displaying the content of a selected image
        public DelegateCommand ShowSelectedImageContent
        {
            get;
            set;
        }

        // Command for loading a prepared configuration
        public DelegateCommand LoadConfigurationCommand
        {
            get;
            set;
        }

        #endregion

        #region Execution of each mainwindow command

        /* The main window command implementations are simple, all logic code
         * is based inside the mainwindow model */

        public void OnMakeDonation(object parameter)
        {
            // Opens a fixed web page through Process.Start, which hands it to the system's default
            // handler.
            Process.Start("https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID");
        }

        public void OnDisplayAboutWindow(object parameter)
        {
            mainWindowModel.DisplayAbout();
        }

        public void OnDisplayHelpWindow(object parameter)
        {
            mainWindowModel.DisplayHelp();
        }

        public void OnStartStopServer(object parameter)
        {
            try
            {
                // serverState only changes after the model call and the refresh succeed; if
                // StartServer or StopServer throws, the flag keeps its old value and the next
                // click repeats the same action.
                if (serverState == false)
                {
                    mainWindowModel.StartServer();
                    GlobalStatusMsg = StringPool.Instance.StatusString(StatusStrings.ServerRunning);
                    // Label and icon are set before the refresh, because these auto-properties do
                    // not notify and rely on UpdateMainWindowGuiControls to announce them.
                    StartButtonLabel = StringPool.Instance.StatusString(StatusStrings.Stop);
                    StartButtonCurrentImage = "/CEDownloader;component/Resources/dialog-no48x48.ico";
                    UpdateMainWindowGuiControls();
                    // Update state serverState, so we can start to stop the server
                    serverState = true;
                }
                else
                {
                    mainWindowModel.StopServer();
                    GlobalStatusMsg = StringPool.Instance.StatusString(StatusStrings.ServerNotRunning);
                    StartButtonLabel = StringPool.Instance.StatusString(StatusStrings.Start);
                    StartButtonCurrentImage = "/CEDownloader;component/Resources/dialog-ok.ico";
                    UpdateMainWindowGuiControls();
                    serverState = false;
                }

            }
            catch (Exception e)
            {
                string errorStr = StringPool.Instance.ErrorString(ErrorStrings.SimpleError);
                // The exception message is shown both in the status line and through
                // DisplayMessage, together with a generic error string.
                GlobalStatusMsg = string.Format("Server error: {0:s}", e.Message);
                DisplayMessage.Instance.Show(errorStr, e.Message);
            }

        }

        public void OnCloseApplication(object parameter)
        {
            // Just assume that it's not an error, right now...
            mainWindowModel.CloseApplication();
        }

        // save configuration inside the present datamodel, so we can
        // store or load it later from disk
        public void OnSaveConfiguration(object parameter)
        {
            // Merges the view's image list into the configuration, skipping names it already
            // holds: with configuration [a] and ImageFiles [a, b], the configuration becomes [a,
            // b]. Names dropped from ImageFiles stay in the configuration. ImageFiles starts null,
            // so it must have been filled, e.g. by UpdateMainWindowGuiControls, before this runs.
            foreach (string s in ImageFiles)
            {
                if (!currentConfiguration.ImageFiles.Contains(s))
                {
                    currentConfiguration.ImageFiles.Add(s);
                }
            }

            // The model is asked to save only after the merge, and the refresh then rebuilds
            // ImageFiles from the configuration's list.
            mainWindowModel.SaveNewConfiguration();
            UpdateMainWindowGuiControls();
        }

        public void OnSelectNewImage(object parameter)
        {
            // Launch a file dialog, read contents into imageFiles String
            // if files are selected
            mainWindowModel.SelectNewImageFile();
        }

        public void OnShowImageContent(object parameter)
        {
            mainWindowModel.ShowImageContent();
        }

        public void OnLoadConfiguration(object parameter)
        {
            // A parameter that is not a string becomes null through the as cast and is passed on
            // as null. Loading comes first, then the name is recorded, then the refresh announces
            // both the loaded settings and the name together.
            mainWindowModel.LoadConfiguration(parameter as String);
            SelectedConfiguration = parameter as String;
            UpdateMainWindowGuiControls();
        }
        #endregion
    }
}
