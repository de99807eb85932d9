// Stand-in for a Windows Embedded CE device's boot loader, for trying a download without a device:
// it sends BOOTME to the host, receives boot.bin by TFTP and waits for the EDBG jump command.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CeDeviceStub
{
    public class CeDevice
    {
        public const string DeviceName = "CEDEVICE01";
        public static readonly byte[] MacAddress = { 0x00, 0x0C, 0x29, 0x5A, 0x01, 0x02 };
        private const int MaximumBlockSize = 1024;
        private const int JumpWaitMilliseconds = 3000;

        /// <summary>
        /// The file that arrived.
        /// </summary>
        public byte[] Image { get; private set; }

        /// <summary>
        /// The block size the write request asked for, 0 when it asked for none.
        /// </summary>
        public int RequestedBlockSize { get; private set; }

        /// <summary>
        /// The jump command, null when none came.
        /// </summary>
        public byte[] JumpCommand { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CeDevice HOST [PORT] [OUTFILE]");
                return 2;
            }
            CeDevice device = new CeDevice();
            device.Run(args[0], args.Length > 1 ? int.Parse(args[1]) : 980);
            File.WriteAllBytes(args.Length > 2 ? args[2] : "boot.bin", device.Image);
            Console.WriteLine("{0} bytes received, jump command {1}", device.Image.Length, device.JumpCommand != null ? "received" : "not received");
            return 0;
        }

        /// <summary>
        /// An EDBG BOOTME: header, version, MAC, IP, platform id, device name, CPU id, BOOTME
        /// version, boot flags and service port.
        /// </summary>
        public static byte[] BootMe()
        {
            byte[] packet = new byte[62];
            Encoding.ASCII.GetBytes("EDBG").CopyTo(packet, 0);
            packet[4] = 0xFF;
            packet[8] = 1;
            MacAddress.CopyTo(packet, 10);
            Encoding.ASCII.GetBytes("STUB").CopyTo(packet, 20);
            Encoding.ASCII.GetBytes(DeviceName).CopyTo(packet, 37);
            packet[55] = 2;
            return packet;
        }

        /// <summary>
        /// Sends BOOTME to host:port once a second until a write request for boot.bin arrives,
        /// receives the file, then waits a few seconds for the jump command.
        /// </summary>
        public void Run(string host, int port)
        {
            using (UdpClient socket = new UdpClient(0))
            {
                IPEndPoint hostEndPoint = new IPEndPoint(IPAddress.Parse(host), port);
                IPEndPoint sender = null;
                byte[] request = null;
                socket.Client.ReceiveTimeout = 1000;
                for (int attempt = 0; request == null; attempt++)
                {
                    if (attempt == 60)
                    {
                        throw new TimeoutException("No write request for boot.bin arrived");
                    }
                    byte[] bootMe = BootMe();
                    socket.Send(bootMe, bootMe.Length, hostEndPoint);
                    try
                    {
                        request = socket.Receive(ref sender);
                        string[] fields = Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0');
                        if (request[1] != 2 || fields[0] != "boot.bin")
                        {
                            request = null;
                        }
                        else if (fields.Length > 3 && fields[2].Equals("blksize", StringComparison.OrdinalIgnoreCase))
                        {
                            RequestedBlockSize = int.Parse(fields[3]);
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }

                int blockSize = 512;
                if (RequestedBlockSize > 0)
                {
                    blockSize = Math.Min(RequestedBlockSize, MaximumBlockSize);
                    byte[] optionAck = Encoding.ASCII.GetBytes("\0\u0006blksize\0" + blockSize + "\0");
                    socket.Send(optionAck, optionAck.Length, sender);
                }
                else
                {
                    socket.Send(Ack(0), 4, sender);
                }

                MemoryStream image = new MemoryStream();
                socket.Client.ReceiveTimeout = 5000;
                int expected = 1;
                int length = blockSize;
                while (length == blockSize)
                {
                    byte[] data = socket.Receive(ref sender);
                    int block = data[2] << 8 | data[3];
                    if (data[1] != 3)
                    {
                        continue;
                    }
                    if (block == expected)
                    {
                        length = data.Length - 4;
                        image.Write(data, 4, length);
                        expected = (expected + 1) & 0xFFFF;
                    }
                    socket.Send(Ack(block), 4, sender);
                }
                Image = image.ToArray();

                socket.Client.ReceiveTimeout = JumpWaitMilliseconds;
                try
                {
                    byte[] command = socket.Receive(ref sender);
                    if (command.Length >= 8 && Encoding.ASCII.GetString(command, 0, 4) == "EDBG" && command[4] == 0xFF && command[7] == 2)
                    {
                        JumpCommand = command;
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        private static byte[] Ack(int block)
        {
            return new byte[] { 0, 4, (byte)(block >> 8), (byte)block };
        }
    }
}
