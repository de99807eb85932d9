/*
 * Tests whole image downloads on loopback by starting a UdpServer whose register callback builds
 * an ImageTransfer and a ClientWindowVM for each client that connects. Each test writes a random
 * image file and changes the configuration before a client appears. The client is either CeDevice,
 * which runs the full exchange until it ends, or a UdpClient here that sends TFTP packets by hand.
 * Results are read from the device afterwards, or from the panel's status text, which is polled
 * because the transfer runs on the server's threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CEDownloader.Connection;
using CEDownloader.Connection.Upd;
using CEDownloader.Impl.Configuration;
using CEDownloader.Impl.GUI.ViewModel;
using CEDownloader.Transfer;
using CeDeviceStub;
using Xunit;

namespace CEDownloader.Tests
{
    /// <summary>
    /// Downloads through UdpServer, UdpConnection, PortManager and the transfer, to the stand-in
    /// device or to a peer written here, all on loopback.
    /// </summary>
    public class ImageTransferTests : IDisposable
    {
        private readonly string imageFile = Path.GetTempFileName();
        private readonly ApplicationConfiguration configuration = new ApplicationConfiguration();
        private readonly UdpServer server;
        private readonly int serverPort;
        /// <summary>
        /// Set by Register on the server's thread when a client connects and read by the tests, so
        /// they stay null until the first packet arrives.
        /// </summary>
        private ImageTransfer transfer;
        private ClientWindowVM panel;

        public ImageTransferTests()
        {
            int[] ports = ConnectionTests.FreeUdpPorts(2);
            serverPort = ports[0];
            // Limits PortManager to the second free port, so the transfer's port is known to be
            // free and differs from the server's port.
            PortManager.PortRange(ports[1], ports[1]);
            configuration.SelectedImageFile = imageFile;
            configuration.StartTransferAutomatically = true;
            // Passing this lets the server's callback store the transfer and panel in this test's
            // fields.
            server = new UdpServer(new Register(this));
            server.Initialize(serverPort);
            server.StartServer();
        }

        public void Dispose()
        {
            if (transfer != null)
            {
                // Aborting first keeps a transfer a test left unfinished from running on after the
                // server stops.
                transfer.Abort();
            }
            server.StopServer();
            File.Delete(imageFile);
        }

        /// <summary>
        /// Does what ClientManager.RegisterClient does, with a panel of its own.
        /// </summary>
        private class Register : IRegister
        {
            private readonly ImageTransferTests test;

            public Register(ImageTransferTests test)
            {
                this.test = test;
            }

            /// <summary>
            /// Runs once per registered connection; each call replaces the panel and transfer, so
            /// tests use a single client.
            /// </summary>
            public void RegisterClient(IConnection connection)
            {
                test.panel = new ClientWindowVM();
                test.transfer = new ImageTransfer(connection, test.panel, test.configuration);
                test.transfer.Begin();
            }
        }

        private byte[] WriteImage(int length)
        {
            byte[] image = new byte[length];
            // Seeding with the length gives the same bytes for the same size on every run.
            new Random(length).NextBytes(image);
            File.WriteAllBytes(imageFile, image);
            return image;
        }

        private CeDevice RunDevice()
        {
            CeDevice device = new CeDevice();
            device.Run("127.0.0.1", serverPort);
            return device;
        }

        private void WaitForStatus(string part)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 10 seconds; panel is checked for null because it exists
            // only after a client has registered.
            while ((panel == null || !panel.TransferStatusText.Contains(part)) && stopwatch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            // Asserting after the loop makes a timeout fail with the actual status text shown.
            Assert.Contains(part, panel.TransferStatusText);
        }

        /// <summary>
        /// A peer that sends a BOOTME and returns the write request that comes back.
        /// </summary>
        private byte[] BootMe(UdpClient peer, out IPEndPoint transferEndPoint)
        {
            // A 10 second receive timeout makes a missing reply fail the test instead of hanging
            // it.
            peer.Client.ReceiveTimeout = 10000;
            byte[] bootMe = CeDevice.BootMe();
            peer.Send(bootMe, bootMe.Length, "127.0.0.1", serverPort);
            transferEndPoint = null;
            // The first reply is the write request, and the endpoint it comes from is the
            // transfer's own port, not serverPort.
            return peer.Receive(ref transferEndPoint);
        }

        [Fact]
        public void ImageArrivesAtTheDeviceAndTheJumpFollows()
        {
            // 1636 bytes gives three full 512-byte blocks and a last block of 100.
            byte[] image = WriteImage(3 * 512 + 100);
            configuration.LaunchImageAfterDownload = true;

            CeDevice device = RunDevice();

            Assert.Equal(image, device.Image);
            // Without EnableHighSpeedTransfer, the device is expected to have been asked for no
            // block size.
            Assert.Equal(0, device.RequestedBlockSize);
            Assert.Equal(new CeJumpCommand().Data, device.JumpCommand);
            Assert.Equal(12, device.JumpCommand.Length);
            Assert.Equal(CeDevice.DeviceName, panel.ClientName);
            Assert.Equal("00-0C-29-5A-01-02", panel.ClientMac);
            Assert.Equal(image.Length.ToString() + " bytes", panel.FileSize);
            Assert.Equal(image.Length, panel.ProgressMaxVal);
            Assert.Equal(image.Length, panel.Progress);
            Assert.False(panel.DownloadWaiting);
            WaitForStatus("Download finished");
        }

        [Fact]
        public void PanelStartsTheDownloadAndNoJumpFollowsWithoutLaunch()
        {
            byte[] image = WriteImage(700);
            configuration.StartTransferAutomatically = false;
            panel = null;
            // CeDevice.Run returns only when the exchange ends, so it runs on another thread while
            // this one presses start.
            Thread device = new Thread(() =>
            {
                CeDevice stub = RunDevice();
                Assert.Equal(image, stub.Image);
                Assert.Null(stub.JumpCommand);
            });
            device.Start();
            WaitForStatus("Waiting for start");
            Assert.True(panel.DownloadWaiting);

            // Executing the command clears DownloadWaiting before it returns, as the next assert
            // requires.
            panel.StartTransferCommand.Execute(null);
            Assert.False(panel.DownloadWaiting);
            device.Join();
            WaitForStatus("Download finished");
        }

        [Fact]
        public void HighSpeedAsksForBlocksOf1024()
        {
            byte[] image = WriteImage(5000);
            configuration.EnableHighSpeedTransfer = true;

            CeDevice device = RunDevice();

            Assert.Equal(1024, device.RequestedBlockSize);
            Assert.Equal(image, device.Image);
        }

        [Fact]
        public void DeviceWithoutOptionsGetsBlocksOf512FromItsOwnPort()
        {
            byte[] image = WriteImage(1000);
            configuration.EnableHighSpeedTransfer = true;
            using (UdpClient peer = new UdpClient(0))
            using (UdpClient tftp = new UdpClient(0))
            {
                IPEndPoint transferEndPoint;
                byte[] request = BootMe(peer, out transferEndPoint);
                // High speed makes the write request offer blksize 1024, with the option name and
                // value each ended by a NUL.
                Assert.Contains("blksize\01024\0", Encoding.ASCII.GetString(request));

                tftp.Client.ReceiveTimeout = 10000;
                // A TFTP ACK of block 0 from a second socket, instead of an option
                // acknowledgement, refuses the option, so the server falls back to 512-byte blocks
                // sent to the acking port.
                tftp.Send(new byte[] { 0, 4, 0, 0 }, 4, transferEndPoint);
                byte[] block1 = tftp.Receive(ref transferEndPoint);
                tftp.Send(new byte[] { 0, 4, 0, 1 }, 4, transferEndPoint);
                byte[] block2 = tftp.Receive(ref transferEndPoint);
                tftp.Send(new byte[] { 0, 4, 0, 2 }, 4, transferEndPoint);

                // 1000 bytes splits into 512 and 488, so the first DATA packet has 516 bytes and
                // the second, numbered 2, has 492; being shorter than 512, it ends the transfer
                // once ACK 2 is sent.
                Assert.Equal(4 + 512, block1.Length);
                Assert.Equal(new byte[] { 0, 3, 0, 2 }, new ArraySegment<byte>(block2, 0, 4));
                Assert.Equal(4 + 1000 - 512, block2.Length);
            }
            WaitForStatus("Download finished");
        }

        [Fact]
        public void ImageOfWholeBlocksEndsWithAnEmptyBlock()
        {
            // 1024 bytes fills two blocks exactly, so the end can only be marked by a third DATA
            // block with no payload.
            byte[] image = WriteImage(2 * 512);

            CeDevice device = RunDevice();

            Assert.Equal(image, device.Image);
            WaitForStatus("Download finished");
        }

        [Fact]
        public void TransferEndsWithTheReasonWhenTheDeviceFails()
        {
            WriteImage(2000);
            using (UdpClient peer = new UdpClient(0))
            {
                IPEndPoint transferEndPoint;
                BootMe(peer, out transferEndPoint);
                // A TFTP ERROR packet with opcode 5, error code 3 and a NUL-terminated message;
                // the status is expected to carry the message.
                byte[] error = Encoding.ASCII.GetBytes("\0\u0005\0\u0003Disk full\0");
                peer.Send(error, error.Length, transferEndPoint);
                WaitForStatus("Disk full");
            }
        }

        [Fact]
        public void TransferEndsWhenTheDeviceStopsAnswering()
        {
            WriteImage(2000);
            using (UdpClient peer = new UdpClient(0))
            {
                IPEndPoint transferEndPoint;
                BootMe(peer, out transferEndPoint);
                // The write request is never acknowledged, so the transfer is expected to give up
                // and report the lost connection.
                WaitForStatus("Connection to client is lost");
            }
        }

        [Fact]
        public void MissingImageFileEndsWithTheReason()
        {
            File.Delete(imageFile);
            using (UdpClient peer = new UdpClient(0))
            {
                byte[] bootMe = CeDevice.BootMe();
                peer.Send(bootMe, bootMe.Length, "127.0.0.1", serverPort);
                // The status text is expected to name the missing file's path.
                WaitForStatus(imageFile);
                Assert.False(panel.DownloadWaiting);
            }
        }

        [Fact]
        public void FirstPacketThatIsNoBootMeEndsWithoutDownload()
        {
            WriteImage(2000);
            using (UdpClient peer = new UdpClient(0))
            {
                // The short timeout bounds the final check that the server sends nothing back.
                peer.Client.ReceiveTimeout = 1000;
                peer.Send(new byte[] { 1, 2, 3, 4 }, 4, "127.0.0.1", serverPort);
                WaitForStatus("did not send a BOOTME");
                Assert.False(panel.DownloadWaiting);
                IPEndPoint sender = null;
                // The server replies to nothing after a non-BOOTME packet, so the receive times
                // out with a SocketException.
                Assert.Throws<SocketException>(() => peer.Receive(ref sender));
            }
        }
    }
}
