using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using CEDownloader.Connection;
using CEDownloader.Impl;
using CEDownloader.Impl.Configuration;
using CEDownloader.Impl.GUI.ViewModel;

namespace CEDownloader.Transfer
{
    /// <summary>
    /// Downloads the selected image to one device: reads the device's BOOTME, writes the image by
    /// TFTP as boot.bin on a thread of its own and, when configured, sends the jump command. Its
    /// state is shown on the device's panel.
    /// </summary>
    public class ImageTransfer
    {
        private const uint EdbgId = 0x47424445;
        // Header, version, MAC, IP, platform id and device name.
        private const int BootMeMinimumSize = 8 + 2 + 6 + 4 + 17 + 17;
        private const int DeviceNameOffset = 8 + 2 + 6 + 4 + 17;
        private const int TftpAck = 4;
        private const int TftpError = 5;
        private const int TftpOptionAck = 6;
        private const int DefaultBlockSize = 512;
        private const int HighSpeedBlockSize = 1024;

        private readonly IConnection connection;
        private readonly ClientWindowVM clientWindow;
        private readonly ApplicationConfiguration configuration;
        private readonly byte[] reply = new byte[65536];
        private int replyLength;
        private volatile bool aborted;
        private int connectionClosed;

        /// <summary>
        /// Raised on the download thread once the image is on the device.
        /// </summary>
        public event Action<ImageTransfer> Succeeded;

        public ImageTransfer(IConnection connection, ClientWindowVM clientWindow, ApplicationConfiguration configuration)
        {
            this.connection = connection;
            this.clientWindow = clientWindow;
            this.configuration = configuration;
            clientWindow.OnStartTransfer += OnStartTransfer;
        }

        public ClientWindowVM ClientWindow
        {
            get { return clientWindow; }
        }

        /// <summary>
        /// Opens the connection and shows the device that asks for an image; starts the download
        /// at once when StartTransferAutomatically is set. Throws nothing: it runs on the server's
        /// receive thread.
        /// </summary>
        public void Begin()
        {
            try
            {
                connection.Open();
                byte[] bootMe = connection.Recv();
                if (bootMe.Length < BootMeMinimumSize || BitConverter.ToUInt32(bootMe, 0) != EdbgId
                    || bootMe[4] != (byte)EbootServices.Admin || bootMe[7] != (byte)EbootCommands.BootMe)
                {
                    throw new InvalidDataException(StringPool.Instance.ErrorString(ErrorStrings.NoBootMeRequest));
                }
                clientWindow.ClientName = Encoding.ASCII.GetString(bootMe, DeviceNameOffset, 17).Split('\0')[0];
                clientWindow.ClientMac = BitConverter.ToString(bootMe, 10, 6);
                clientWindow.ClientAddress = connection.RemoteAddress;
                clientWindow.FileName = configuration.SelectedImageFile;
                clientWindow.FileSize = new FileInfo(configuration.SelectedImageFile).Length + " bytes";
                clientWindow.TransferStatusText = StringPool.Instance.StatusString(StatusStrings.WaitingForStart);
                if (configuration.StartTransferAutomatically)
                {
                    clientWindow.StartTransfer(null);
                }
            }
            catch (Exception e)
            {
                clientWindow.DownloadWaiting = false;
                clientWindow.TransferStatusText = e.Message;
            }
        }

        /// <summary>
        /// Stops a running download and closes the connection.
        /// </summary>
        public void Abort()
        {
            aborted = true;
            CloseConnection();
        }

        private bool OnStartTransfer(ClientWindowVM window)
        {
            Thread downloadThread = new Thread(Download);
            downloadThread.IsBackground = true;
            downloadThread.Start();
            return true;
        }

        private void Download()
        {
            try
            {
                clientWindow.TransferStatusText = StringPool.Instance.StatusString(StatusStrings.Transferring);
                byte[] image = File.ReadAllBytes(configuration.SelectedImageFile);
                clientWindow.ProgressMaxVal = image.Length;
                int blockSize = RequestWrite();
                Stopwatch stopwatch = Stopwatch.StartNew();
                int sent = 0;
                int size = blockSize;
                // The last block is shorter than the block size, and empty when the image is a
                // multiple of it; block numbers wrap after 65535.
                for (ushort block = 1; size == blockSize; block++)
                {
                    size = Math.Min(blockSize, image.Length - sent);
                    byte[] packet = new byte[4 + size];
                    packet[1] = 3;
                    packet[2] = (byte)(block >> 8);
                    packet[3] = (byte)block;
                    Array.Copy(image, sent, packet, 4, size);
                    connection.Send(packet, packet.Length);
                    while (ReceiveReply() != TftpAck || ReplyBlock != block)
                    {
                        // Another packet, such as a repeated ACK, is passed over.
                    }
                    sent += size;
                    clientWindow.Progress = sent;
                    clientWindow.TransferRate = string.Format("{0} KB/s", (long)(sent / 1024.0 / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001)));
                }
                if (configuration.LaunchImageAfterDownload)
                {
                    byte[] jump = new CeJumpCommand().Data;
                    connection.Send(jump, jump.Length);
                }
                CloseConnection();
                clientWindow.TransferStatusText = StringPool.Instance.StatusString(StatusStrings.TransferSucceeded);
                if (Succeeded != null)
                {
                    Succeeded(this);
                }
            }
            catch (Exception e)
            {
                if (!aborted)
                {
                    clientWindow.TransferStatusText = e.Message;
                }
            }
        }

        /// <summary>
        /// Sends the write request and returns the block size that the device agreed to: the
        /// blksize of its OACK, or 512 when it answers ACK 0.
        /// </summary>
        private int RequestWrite()
        {
            string options = configuration.EnableHighSpeedTransfer ? "blksize\0" + HighSpeedBlockSize + "\0" : "";
            byte[] request = Encoding.ASCII.GetBytes("\0\u0002boot.bin\0octet\0" + options);
            connection.Send(request, request.Length);
            while (true)
            {
                int opcode = ReceiveReply();
                if (opcode == TftpAck && ReplyBlock == 0)
                {
                    return DefaultBlockSize;
                }
                if (opcode == TftpOptionAck)
                {
                    string[] agreed = Encoding.ASCII.GetString(reply, 2, replyLength - 2).Split('\0');
                    int index = Array.FindIndex(agreed, option => option.Equals("blksize", StringComparison.OrdinalIgnoreCase));
                    return index >= 0 && index + 1 < agreed.Length ? int.Parse(agreed[index + 1]) : DefaultBlockSize;
                }
            }
        }

        private int ReplyBlock
        {
            get { return reply[2] << 8 | reply[3]; }
        }

        /// <summary>
        /// Receives the device's next packet and returns its opcode; a TFTP ERROR throws with the
        /// device's message.
        /// </summary>
        private int ReceiveReply()
        {
            replyLength = connection.Recv(reply, reply.Length);
            int opcode = reply[0] << 8 | reply[1];
            if (opcode == TftpError)
            {
                string message = Encoding.ASCII.GetString(reply, 4, Math.Max(replyLength - 4, 0)).TrimEnd('\0');
                throw new InvalidDataException(string.Format("{0}: {1}", StringPool.Instance.ErrorString(ErrorStrings.DeviceError), message));
            }
            return opcode;
        }

        /// <summary>
        /// Closes the connection once; the server then frees its port.
        /// </summary>
        private void CloseConnection()
        {
            if (Interlocked.Exchange(ref connectionClosed, 1) == 0)
            {
                connection.Close();
            }
        }
    }
}
