/*
 * Drives the main window's workflow. Initialize loads the configuration repository, builds the
 * main window, its view models, the client manager and the UDP server, and only then shows the
 * window, so the other methods expect Initialize to have run. User actions reach the public
 * methods, which start or stop the server, open the help, about, image-content and save dialogs,
 * and load or save named configurations through the shared repository. CloseApplication tears
 * these down in order and then queues the main window's close. SaveConfigurationModel runs the
 * save dialog and carries back the name and whether to save.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

using Microsoft.Win32;

using CEDownloader.Impl.Configuration;
using CEDownloader.Connection.Upd;
using CEDownloader.Impl.CeImageReader;
using CEDownloader.Impl.GUI.ViewModel;

using System.Collections.Generic;

namespace CEDownloader.Impl.GUI.Model
{
    public class MainWindowModel
    {
        #region Ctor

        public MainWindowModel()
        {
        }

        #endregion // Ctor
        #region Properties

        /// <summary>
        /// Write-only bridge to the main view model's status text; it needs Initialize to have
        /// created that view model first.
        /// </summary>
        public string StatusInformation
        {
            set
            {
                this.mainWindowVM.GlobalStatusMsg = value;
            }
        }
        #endregion
        #region Methods
        public void Initialize()
        {
            try
            {
                // Builds a file: URI to repository.xml beside the entry executable, e.g.
                // file:C:\App\repository.xml when the program runs from C:\App.
                string repository = string.Format("file:{0:s}\\repository.xml", Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

                // Init configuration repository (this also loads the default configuration)
                configurationRepository = new ConfigurationRepository(repository);
                // The default record set is loaded before the view models and the client manager
                // are handed configurationRepository.Configuration.
                configurationRepository.LoadConfiguration("default");
            }
            catch (System.Exception ex)
            {
                // Without its repository the program can't start; the reason is shown, and the
                // program ends.
                MessageBox.Show(string.Format("Failed to load the configuration repository, Reason: {0:s}", ex.Message), "Error");
                // Shutdown returns to this method, so the return keeps the rest of the setup from
                // running without a repository.
                Application.Current.Shutdown();
                return;
            }   

            // create the main window
            applicationMainWindow = WindowFactory.CreateWindow("MainWindow");
            Application.Current.MainWindow = applicationMainWindow;

            // create the main window view model and set new data context for the main windows.
            mainWindowVM = new MainWindowVM(this, configurationRepository.Configuration);
            // The terminal view model is assigned here because SetTerminalConfguration below reads
            // it from mainWindowVM.
            mainWindowVM.TerminalViewModel = new TerminalSettingsVM(configurationRepository.Configuration);
            clientManager = new ClientManager(this, configurationRepository.Configuration);
            
            // The record-set names are appended to the view model's list; AvailableRecordSets[0]
            // is selected below, so at least one record set is expected.
            CopyStringCollection(configurationRepository.AvailableRecordSets, mainWindowVM.Configurations);

            // create the main server.
            server = new UdpServer(clientManager);

            SetTerminalConfguration();

            // initiate the GUI elements from the configuration.
            mainWindowVM.SelectedConfiguration = configurationRepository.AvailableRecordSets[0];
            // The controls are filled from the configuration before DataContext is set and the
            // window is shown.
            mainWindowVM.UpdateMainWindowGuiControls();

            // update the data context for the application and launch it.
            this.applicationMainWindow.DataContext = mainWindowVM;

            // start the application window.
            this.applicationMainWindow.Show();
        }

        
        public void StartServer()
        {
            // int.Parse throws FormatException for text that is not a whole number, so a bad port
            // entry also reaches the caller as an exception.
            int firstPort = int.Parse(mainWindowVM.TransferFirstPort);
            int lastPort = int.Parse(mainWindowVM.TransferLastPort);

            // Equal ports are allowed, giving a one-port range; e.g. 2000 and 2063 pass, while
            // 2063 and 2000 throw InvalidParameterException.
            if (firstPort > lastPort)
            {
                string errorMessage = StringPool.Instance.ErrorString(ErrorStrings.InvalidPortConfig);
                throw new InvalidParameterException(errorMessage);
            }

            // The range is handed over before the image-file check, so it is applied even when
            // that check then throws.
            Connection.PortManager.PortRange(firstPort, lastPort);

            // Both null and an empty name count as no image file.
            if (mainWindowVM.SelectedImageFile == null || mainWindowVM.SelectedImageFile.Length == 0)
            {
                throw new ArgumentException(StringPool.Instance.ErrorString(ErrorStrings.NoTransferFile));
            }

            // Start Upd server to listen for request from the transport layer.

            this.server.Initialize(980);
            // Initialize must come before StartServer; the listener starts only once both checks
            // above have passed.
            this.server.StartServer();
        }

        public void StopServer()
        {
            // Stops the udp server
            this.server.StopServer();
        }

        public void DisplayHelp()
        {
            Window helpWindow = WindowFactory.CreateWindow("HelpWindow");
            helpWindow.ShowDialog();
        }

        public void DisplayAbout()
        {
            Window aboutWindow = WindowFactory.CreateWindow("AboutWindow");
            AboutWindowVM aboutViewModel = new AboutWindowVM();

            aboutWindow.DataContext = aboutViewModel;
            aboutWindow.ShowDialog();
        }

        public void CloseApplication()
        {
            // Shutdown order: the server is stopped first, then open terminals are closed, the
            // client manager is aborted and image windows are closed, and the main window closes
            // last.
            this.StopServer();
            mainWindowVM.TerminalViewModel.CloseOpenTerminals();

            clientManager.Abort();

            // close all open image content views.
            openImageContentViews.ForEach((o) => o.Close());

            // BeginInvoke queues the close on the dispatcher instead of running it inside this
            // call, so the main window closes after the current work on that thread finishes; the
            // lambda uses the field, not its parameter.
            Application.Current.Dispatcher.BeginInvoke(
                (Action<object>) ((param) =>
                    {
                        this.applicationMainWindow.Close();
                    }), this.applicationMainWindow);
        }

        private void SetTerminalConfguration()
        {
            ApplicationConfiguration appConfiguration = this.configurationRepository.Configuration;
            TerminalSettingsVM terminalModel = mainWindowVM.TerminalViewModel;

            List<string> portNames = new List<string>(System.IO.Ports.SerialPort.GetPortNames());

            // The saved port is used when set. Only an empty string, the setting's default,
            // triggers the fallback to the first name GetPortNames returns, e.g. COM1 when it
            // lists COM1 and COM3.
            terminalModel.SelectedSerialPort = appConfiguration.SelectedSerialPort;

            if (string.Empty == terminalModel.SelectedSerialPort && portNames.Count > 0)
            {
                terminalModel.SelectedSerialPort = portNames[0];
            }
            
            // These lists are appended to, not replaced, and Initialize calls this once. Parity
            // and stop-bit choices are the names of the System.IO.Ports enums.
            CopyStringCollection(portNames, terminalModel.AvailableSerialPorts);
            CopyStringCollection(StringPool.Instance.BaudRates, terminalModel.SerialPortBaudRates);
            CopyStringCollection(StringPool.Instance.DataBits, terminalModel.SerialPortDataBits);
            CopyStringCollection(System.Enum.GetNames(typeof(System.IO.Ports.Parity)), terminalModel.SerialPortParities);
            CopyStringCollection(System.Enum.GetNames(typeof(System.IO.Ports.StopBits)), terminalModel.SerialPortStopBits);
        }

        /// <summary>
        /// Appends each source item in order and never clears destination, so existing entries stay
        /// and duplicates are not filtered.
        /// </summary>
        private void CopyStringCollection(ICollection<string> source, ICollection<string> destination)
        {
            foreach (string s in source)
            {
                destination.Add(s);
            }
        }

        public ClientWindowVM AddTransferWindow()
        {
            ClientWindowVM clientWindowVM = new ClientWindowVM();

            // WPF elements must be created on their dispatcher's thread, so the view is built
            // inside this delegate and run there.
            Func<ClientWindowVM, MainWindowVM, bool> addTransferViewDelegate = (clientView, mainWindow) =>
                {
                    FrameworkElement transferWindow = WindowFactory.CreateFrameworkElement("TransferViewNormal");
                    transferWindow.DataContext = clientView;

                    mainWindow.AddTransferWindow(transferWindow);
                    return true;
                };

            // Invoke blocks until the delegate has run, so the returned view model is already
            // bound to a view the main window holds, even when a non-UI thread calls this method.
            applicationMainWindow.Dispatcher.Invoke(addTransferViewDelegate, clientWindowVM, mainWindowVM);

            return clientWindowVM;
        }

        public void CloseTransferWindow(ClientWindowVM clientWindowVM)
        {
            mainWindowVM.RemoveTransferWindow(clientWindowVM);
        }

        public void SelectNewImageFile()
        {
            // The current directory is saved and restored at the end whatever the dialog result,
            // on top of RestoreDirectory, so picking a file does not leave the process in the
            // image's folder.
            string currentDirectory = Directory.GetCurrentDirectory();

            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Filter = "Windows Embedded CE Images|*.bin";

            ofd.Multiselect = false;
            ofd.RestoreDirectory = true;
            
            bool? dialogResult = ofd.ShowDialog(this.applicationMainWindow);

            // A null or false result means the dialog was cancelled, and an empty file name is
            // ignored as well.
            if (dialogResult == true && ofd.FileName.Length != 0)
            {
                // add the new file name to the configuration
                if (!configurationRepository.Configuration.ImageFiles.Contains(ofd.FileName))
                {
                    configurationRepository.Configuration.ImageFiles.Add(ofd.FileName);
                }
                
                // update the currently selected image in the UI client manager configuration.
                configurationRepository.Configuration.SelectedImageFile = ofd.FileName;

                // update the combobox selected image file
                this.mainWindowVM.UpdateMainWindowGuiControls();
            }

            Directory.SetCurrentDirectory(currentDirectory);
        }

        public void SaveNewConfiguration()
        {
            // SaveConfiguration and ConfigurationName start as false and empty and are read after
            // the modal dialog returns; the dialog's view model receives this model and can set
            // them.
            SaveConfigurationModel scm = new SaveConfigurationModel();

            scm.ShowDialog(applicationMainWindow, configurationRepository.AvailableRecordSets);

            if (scm.SaveConfiguration)
            {
                configurationRepository.SaveConfiguration(scm.ConfigurationName);
                // A name that is already present was saved over and is not added again.
                if (!configurationRepository.AvailableRecordSets.Contains(scm.ConfigurationName))
                {
                    configurationRepository.AvailableRecordSets.Add(scm.ConfigurationName);
                    this.mainWindowVM.Configurations.Add(scm.ConfigurationName);
                }
                // The saved name becomes the selected configuration whether it was new or already
                // present.
                this.mainWindowVM.SelectedConfiguration = scm.ConfigurationName;
            }
        }

        public void LoadConfiguration(string configurationName)
        {
            try
            {
                // The selection changes only after the load succeeds; a SystemException keeps the
                // previous selection and is shown in a message box, while other exception types
                // propagate.
                this.configurationRepository.LoadConfiguration(configurationName);
                this.mainWindowVM.SelectedConfiguration = configurationName;
            }
            catch (System.SystemException ex)
            {
                MessageBox.Show(ex.Message);
            }  
        }

        public void ShowImageContent()
        {
            try
            {
                // The image is read before any window is created, so a file that fails to load
                // with a SystemException produces only the error message.
                ImageReader imageReader = new ImageReader(mainWindowVM.SelectedImageFile);
                imageReader.LoadImage();

                Window imageContentWindow = WindowFactory.CreateWindow("ImageContentWindow");

                ImageContentVM imageContentVM = new ImageContentVM(imageReader);
                imageContentWindow.DataContext = imageContentVM;

                imageContentVM.UpdateUserOutput();
                imageContentWindow.Show();

                // The window is tracked so CloseApplication can close it, and it is added only
                // after Show returns.
                openImageContentViews.Add(imageContentWindow);
            }
            catch (System.SystemException ex)
            {
                MessageBox.Show(string.Format ("Failed to load image content of {0:s}, Reason: {1:s}", mainWindowVM.SelectedImageFile, ex.Message), "Error");
            }
        }

        #endregion // Methods

        #region Attributes

        /// <summary>
        /// Every field except openImageContentViews stays null until Initialize sets it.
        /// </summary>
        private ConfigurationRepository configurationRepository = null;
        private ClientManager clientManager = null;

        private MainWindowVM mainWindowVM = null;

        private UdpServer server = null;
        private Window applicationMainWindow = null;
        private List<Window> openImageContentViews = new List<Window>();

        #endregion // Attributes
    }

    /// <summary>
    /// Runs the modal save dialog and carries its outcome back to SaveNewConfiguration.
    /// </summary>
    class SaveConfigurationModel
    {
        public SaveConfigurationModel()
        {
            SaveConfiguration = false;
            ConfigurationName = string.Empty;
        }

        /// <summary>
        /// The available names are copied into the view model before ShowDialog, which blocks until
        /// the window closes.
        /// </summary>
        public void ShowDialog(Window owner, List<string> availableConfigurations)
        {
            saveConfigurationWindow = WindowFactory.CreateWindow("SaveConfigurationWindow");

            SaveConfigurationVM viewModel = new SaveConfigurationVM(this);

            saveConfigurationWindow.DataContext = viewModel;

            foreach (string configuration in availableConfigurations)
            {
                viewModel.AvailableConfigurations.Add(configuration);
            }

            saveConfigurationWindow.Owner = owner;
            saveConfigurationWindow.ShowDialog();
        }

        public bool SaveConfiguration { get; set; }

        /// <summary>
        /// Closes the window opened by ShowDialog; the window is null before ShowDialog has run.
        /// </summary>
        public void Close()
        {
            saveConfigurationWindow.Close();
        }

        public string ConfigurationName { get; set; }

        private Window saveConfigurationWindow = null;
    }
}
