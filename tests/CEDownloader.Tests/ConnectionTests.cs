/*
 * Tests three parts of the UDP connection layer. The static PortManager hands out ports from a
 * range. UdpServer gives each new sender a connection on a port from that range through an
 * IRegister. A UdpConnection opens on its own and talks to a given peer. The range is state shared
 * by the whole program, so each test sets it first and parallel runs are turned off for the
 * assembly.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CEDownloader.Connection;
using CEDownloader.Connection.Upd;
using Xunit;

// PortManager is shared by the whole program, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEDownloader.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Collects the registered connections, so a test can wait for one with a timeout through
        /// TryTake.
        /// </summary>
        private class CollectingRegister : IRegister
        {
            public readonly BlockingCollection<IConnection> Connections = new BlockingCollection<IConnection>();

            public void RegisterClient(IConnection connection)
            {
                Connections.Add(connection);
            }
        }

        /// <summary>
        /// Ports that are free now, each another.
        /// </summary>
        public static int[] FreeUdpPorts(int count)
        {
            // Binding to port 0 lets the OS pick a port. Every probe stays open until all ports
            // are read, so the ports differ. Then they are closed, so the server and its
            // connections can bind them.
            UdpClient[] probes = new UdpClient[count];
            int[] ports = new int[count];
            for (int i = 0; i < count; i++)
            {
                probes[i] = new UdpClient(0);
                ports[i] = ((IPEndPoint)probes[i].Client.LocalEndPoint).Port;
            }
            foreach (UdpClient probe in probes)
            {
                probe.Close();
            }
            return ports;
        }

        [Fact]
        public void PortManagerHandsOutTheLowestFreePortOfItsRange()
        {
            // With the range 5000–5002 the ports come out lowest first, and -1 marks an exhausted
            // range. A freed port is handed out again.
            PortManager.PortRange(5000, 5002);
            Assert.Equal(5000, PortManager.GetNextFreePort());
            Assert.Equal(5001, PortManager.GetNextFreePort());
            Assert.Equal(5002, PortManager.GetNextFreePort());
            Assert.Equal(-1, PortManager.GetNextFreePort());

            PortManager.FreePort(5001);
            Assert.Equal(5001, PortManager.GetNextFreePort());

            // A new range replaces the old one, so after 5000 is freed the next port is 6000, not
            // 5000.
            PortManager.PortRange(6000, 6001);
            PortManager.FreePort(5000);
            Assert.Equal(6000, PortManager.GetNextFreePort());
            Assert.Equal(6001, PortManager.GetNextFreePort());
            Assert.Equal(-1, PortManager.GetNextFreePort());
        }

        [Fact]
        public void ServerHandsEachNewDeviceAConnectionOnAPortOfTheRange()
        {
            int[] ports = FreeUdpPorts(2);
            int first = ports[0];
            int serverPort = ports[1];
            PortManager.PortRange(first, first);
            CollectingRegister register = new CollectingRegister();
            UdpServer server = new UdpServer(register);
            server.Initialize(serverPort);
            server.StartServer();
            try
            {
                using (UdpClient device = new UdpClient(0))
                {
                    device.Send(new byte[] { 1, 2, 3 }, 3, "127.0.0.1", serverPort);
                    IConnection connection;
                    Assert.True(register.Connections.TryTake(out connection, 5000));
                    Assert.Equal(first, ((UdpConnection)connection).LocalPort);
                    // The datagram that made the server create the connection is the first thing
                    // Recv returns.
                    Assert.Equal(new byte[] { 1, 2, 3 }, connection.Recv());

                    device.Send(new byte[] { 4 }, 1, "127.0.0.1", serverPort);
                    IConnection second;
                    // The range has one port and the first connection holds it, so a further
                    // datagram registers no connection within 500 ms.
                    Assert.False(register.Connections.TryTake(out second, 500));

                    // Opening and then closing the first connection lets its port be handed out
                    // again, as the next assertions show.
                    connection.Open();
                    connection.Close();
                    device.Send(new byte[] { 5 }, 1, "127.0.0.1", serverPort);
                    Assert.True(register.Connections.TryTake(out second, 5000));
                    Assert.Equal(first, ((UdpConnection)second).LocalPort);
                    Assert.Equal(new byte[] { 5 }, second.Recv());

                    // Later datagrams come whole and at their own length.
                    second.Open();
                    // Sent to the connection's own port rather than to the server's port.
                    device.Send(new byte[] { 6, 7 }, 2, "127.0.0.1", first);
                    Assert.Equal(new byte[] { 6, 7 }, second.Recv());
                    second.Close();
                }
            }
            finally
            {
                // StopServer runs on its own thread and is joined with a timeout, so a stop that
                // hangs fails the test instead of blocking the run.
                Thread stop = new Thread(server.StopServer);
                stop.Start();
                Assert.True(stop.Join(5000));
            }
        }

        [Fact]
        public void ClientConnectionOpensOnAnyFreePortAndTalksToItsPeer()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                UdpConnection connection = new UdpConnection(c => { }, "127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port);
                connection.Open();
                connection.Send(new byte[] { 1, 2 }, 2);
                IPEndPoint from = null;
                Assert.Equal(new byte[] { 1, 2 }, peer.Receive(ref from));
                // The reply goes back to the address the data came from, which is the connection's
                // local port.
                peer.Send(new byte[] { 3 }, 1, from);
                byte[] reply = new byte[16];
                // This Recv overload fills the given buffer and returns the number of bytes, here
                // 1.
                Assert.Equal(1, connection.Recv(reply, reply.Length));
                Assert.Equal(3, reply[0]);
                connection.Close();
            }
        }
    }
}
