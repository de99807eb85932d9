/*
 * Holds the application's settings as properties. The constructor fills every property that
 * carries a Setting attribute: list properties get a new empty list and the rest get their
 * DefaultValue. So a new instance always has a non-null image-file list.
 */
using System.Collections.Generic;

namespace CEDownloader.Impl.Configuration
{
    [ConfigurationAttribute("ApplicationSettings")]
    public class ApplicationConfiguration
    {
        public ApplicationConfiguration()
        {
            // Init all the settings our selfs.
            this.InitializeConfiguration();
        }

        [Setting("ImageFiles")]
        public List<string> ImageFiles { get; set; }

        /// <summary>
        /// This carries no Setting attribute, so the constructor leaves it null;
        /// MainWindowModel.SelectNewImageFile sets it when the user picks a file.
        /// </summary>
        public string SelectedImageFile { get; set; }

        [Setting("LaunchImageAfterDownload", DefaultValue = false)]
        public bool LaunchImageAfterDownload { get; set; }

        [Setting("CloseClientViewAfterDownloadSucceeds", DefaultValue = false)]
        public bool CloseClientViewAfterDownloadSucceeds { get; set; }

        [Setting("EnableHighSpeedTransfer", DefaultValue = false)]
        public bool EnableHighSpeedTransfer { get; set; }

        [Setting("StartTransferAutomatically", DefaultValue = false)]
        public bool StartTransferAutomatically { get; set; }

        /// <summary>
        /// Ports are kept as strings; StartServer parses both with int.Parse and rejects a first
        /// port above the last one, so the defaults give the range 2000 to 2063.
        /// </summary>
        [Setting("TransferFirstPort", DefaultValue = "2000")]
        public string TransferFirstPort { get; set; }

        [Setting("TransferLastPort", DefaultValue = "2063")]
        public string TransferLastPort { get; set; }

        /// <summary>
        /// The empty default is what lets SetTerminalConfguration fall back to the first serial
        /// port it finds.
        /// </summary>
        [Setting("DefaultSerialPort", DefaultValue = "")]
        public string SelectedSerialPort { get; set; }

        [Setting("DefaultBaudRate", DefaultValue = "")]
        public string SelectedSerialPortBaudRate { get; set; }

        [Setting("DefaultDataBits", DefaultValue = "")]
        public string SelectedSerialPortDataBits { get; set; }

        [Setting("DefaultParity", DefaultValue = "")]
        public string SelectedSerialPortParity { get; set; }

        [Setting("DefaultCountOfStopBits", DefaultValue = "")]
        public string SelectedSerialPortStopBits { get; set; }
    }
}
