/*
 * Holds the bindable state of one client transfer view: status text, client identity, file name
 * and size, transfer rate and a progress range. Each setter stores the value and raises
 * PropertyChanged under the property's own name. The two commands do no transfer work themselves.
 * They raise OnStartTransfer or OnAbortTransfer with this view model, so whoever subscribes to
 * those events drives the transfer and pushes updates back through the properties. DownloadWaiting
 * begins true and is cleared once a start has been requested.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace CEDownloader.Impl.GUI.ViewModel
{
    public class ClientWindowVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Handlers receive this view model as the argument, and AbortTransfer and StartTransfer
        /// ignore the Predicate return value.
        /// </summary>
        public event Predicate<ClientWindowVM> OnAbortTransfer;
        public event Predicate<ClientWindowVM> OnStartTransfer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Built in the constructor and exposed through getter-only properties, so a view binding
        /// to them always gets the same command instance.
        /// </summary>
        DelegateCommand abortTransferCommand = null;
        DelegateCommand startTransferCommand = null;

        public ClientWindowVM()
        {
            abortTransferCommand = new DelegateCommand(AbortTransfer);
            startTransferCommand = new DelegateCommand(StartTransfer);
        }

        // Fields
        private string transferStatusText = "";
        /// <summary>
        /// Strings start empty rather than null, so bound text shows blank until the owner fills
        /// them in.
        /// </summary>
        private string startStopButtonText = "";
        private string clientIpAddress = "";
        private string clientMacAddress = "";
        private string clientName = "";
        private string transferRate = "";
        private string fileName = "";
        /// <summary>
        /// With the default range of 0 to 100, Progress reads directly as a percentage, e.g. 42
        /// fills 42 percent; a different ProgressMaxVal changes that scale.
        /// </summary>
        private int progressMax = 100;
        private int progressMin = 0;
        private int progress = 0;
        /// <summary>
        /// True until StartTransfer runs.
        /// </summary>
        private bool downloadWaiting = true;
        private string fileSize = String.Empty;

        // Private helpers
        void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first keeps the null check and the call on the same
            // handler list, even if a subscriber detaches in between.
            var eventHandler = PropertyChanged;
            if (eventHandler != null)
                eventHandler(this, new PropertyChangedEventArgs(name));

        }

        // Properties
        public string TransferStatusText
        {
            get { return transferStatusText; }
            set
            {
                transferStatusText = value;
                OnPropertyChanged("TransferStatusText");
            }
        }

        public int ProgressMaxVal
        {
            get { return progressMax; }
            set
            {
                progressMax = value;
                OnPropertyChanged("ProgressMaxVal");
            }
        }

        public int ProgressMinVal
        {
            get { return progressMin; }
            set
            {
                progressMin = value;
                OnPropertyChanged("ProgressMinVal");
            }
        }

        public int Progress
        {
            get { return progress; }

            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public string TransferRate
        {
            get { return transferRate; }

            set
            {
                transferRate = value;
                OnPropertyChanged("TransferRate");
            }
        }

        /// <summary>
        /// Stored in the field for the IP address; the MAC address is exposed separately as
        /// ClientMac.
        /// </summary>
        public string ClientAddress
        {
            get { return clientIpAddress; }

            set
            {
                clientIpAddress = value;
                OnPropertyChanged("ClientAddress");
            }
        }

        public string ClientName
        {
            get { return clientName; }

            set
            {
                clientName = value;
                OnPropertyChanged("ClientName");
            }
        }

        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public string FileSize
        {
            get { return fileSize; }
            set
            {
                fileSize = value;
                OnPropertyChanged("FileSize");
            }
        }

        public string ClientMac
        {
            get { return clientMacAddress; }
            set
            {
                clientMacAddress = value;
                OnPropertyChanged("ClientMac");
            }
        }

        public string StartStopBtnText
        {
            get { return startStopButtonText; }
            set
            {
                startStopButtonText = value;
                OnPropertyChanged("StartStopBtnText");
            }
        }

        public bool DownloadWaiting
        {
            get { return downloadWaiting; }
            set
            {
                downloadWaiting = value;
                OnPropertyChanged("DownloadWaiting");
            }
        }

        public DelegateCommand AbortTransferCommand
        {
            get { return abortTransferCommand; }
        }

        public DelegateCommand StartTransferCommand
        {
            get { return startTransferCommand; }
        }

        /// <summary>
        /// The command parameter is not used, because the event alone carries the request. The
        /// event is invoked without a null check, so a handler must be attached before the command
        /// fires.
        /// </summary>
        public void AbortTransfer(object guiInstance)
        {
            OnAbortTransfer(this);
        }

        public void StartTransfer(object guiInstance)
        {

            // The event is raised before DownloadWaiting is cleared, so if a handler throws, the
            // flag stays true.
            OnStartTransfer(this);
            DownloadWaiting = false;
        }
    }
}
