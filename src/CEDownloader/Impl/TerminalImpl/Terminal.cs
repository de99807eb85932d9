using System;
using System.IO.Ports;
using CEDownloader.Impl.GUI.ViewModel;

namespace CEDownloader.Impl.TerminalImpl
{
    /// <summary>
    /// A serial terminal to a device: what the device sends goes to the terminal window, and each
    /// key typed there goes to the device.
    /// </summary>
    public class Terminal
    {
        private TerminalSettingsVM settings;
        private SerialPort serialPort = new SerialPort();

        public Terminal(TerminalSettingsVM settings)
        {
            this.settings = settings;
            serialPort.DataReceived += OnDataReceived;
        }

        public TerminalWindowVM TerminalWindow { get; set; }

        /// <summary>
        /// Opens the selected port with the selected settings; a setting that does not parse, or a
        /// port that can't be opened, throws.
        /// </summary>
        public void Open()
        {
            serialPort.PortName = settings.SelectedSerialPort;
            serialPort.BaudRate = int.Parse(settings.SelectedSerialPortBaudRate);
            serialPort.DataBits = int.Parse(settings.SelectedSerialPortDataBits);
            serialPort.Parity = (Parity)Enum.Parse(typeof(Parity), settings.SelectedSerialPortParity);
            serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), settings.SelectedSerialPortStopBits);
            serialPort.Open();
        }

        /// <summary>
        /// Keys typed while the port is not open, after a failed Open, are dropped.
        /// </summary>
        public void KeyEvent(char key)
        {
            if (serialPort.IsOpen)
            {
                serialPort.Write(key.ToString());
            }
        }

        public void Close()
        {
            serialPort.Close();
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            TerminalWindow.NextTerminalContent = serialPort.ReadExisting();
        }
    }
}
