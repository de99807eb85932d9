using System;
using System.Net;
using System.Net.Sockets;
using CEDownloader.Impl;

namespace CEDownloader.Connection.Upd
{

    /// <summary>
    /// Implements a UDP connection. There is no direct client, it responds to each client, the client is responding to. 
    /// </summary>
    public class UdpConnection : IConnection
    {
        private Socket clientSock;
        private IPEndPoint remoteEndpoint;
        // Any free local port, unless the constructor names one.
        private IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, 0);

        //Used as spare package
        private Byte[] initPackage;
        private Action<UdpConnection> removeClientFromServer;

        /// <summary>
        /// Creates a new instance of the UdpConnection class. This constructor is intended for server initalization.
        /// </summary>
        /// <param name="removeClient">Callback for removing the client, if it closes the connection.</param>
        /// <param name="ep">IPEndPoint of the client to connect to.</param>
        /// <param name="initPackage">Already received client request received, if the client was not known yet. The connection filter adds
        /// a special initialization package, to be sure, that the client will not lose this package.</param>
        public UdpConnection(Action<UdpConnection> removeClient, IPEndPoint ep, Byte[] initPackage)
        {
            this.removeClientFromServer = removeClient;
            // The endpoint is rebuilt from address and port, so later port changes through
            // RemotePort never touch the caller's object.
            remoteEndpoint = new IPEndPoint(ep.Address, ep.Port);
            // The first packet is copied, so the caller may reuse its buffer; it is handed out by
            // the first Recv call before any socket read.
            this.initPackage = new Byte[initPackage.Length];
            Array.Copy(initPackage, this.initPackage, initPackage.Length);
        }

        /// <summary>
        /// Creates a new instance of the UdpConnection class. This constructor is intended for the client. It 
        /// sets the endpoint of the server.
        /// </summary>
        /// <param name="removeClient">Callback for removing the client, if it closes the connection.</param>
        /// <param name="address">Client IP address.</param>
        /// <param name="port">Target port, the server is listening too.</param>
        public UdpConnection(Action<UdpConnection> removeClient, string address, int port)
        {
            this.removeClientFromServer = removeClient;
            IPAddress destAddr = IPAddress.Parse(address);
            remoteEndpoint = new IPEndPoint(destAddr, port);
        }

        /// <summary>
        /// Creates a new instance of the UdpConnection class. This constructor is intended for the Server, if the peer
        /// was already known. The connection filter will create this connection, to let the client communicate with the Server again.
        /// </summary>
        /// <param name="removeClient">Callback for removing the client, if it closes the connection.</param>
        /// <param name="s">Connection socket (has nothing to do with the global UdpServer's ).</param>
        /// <param name="remoteEndpoint">Client's IP.</param>
        /// <param name="initPackage">The package, the client has send in first time.</param>
        public UdpConnection(Action<UdpConnection> removeClient, Socket s, IPEndPoint remoteEndpoint, Byte[] initPackage)
        {
            this.clientSock = s;
            this.removeClientFromServer = removeClient;
            this.remoteEndpoint = remoteEndpoint;
            this.initPackage = initPackage;
        }

        /// <summary>
        /// Creates a new instance of the UdpConnection class. This special constructor is intended for the server. The UDP-server will 
        /// wait for messages on the server port. When a new peer is seen, it creates with this constructor a new instance.
        /// </summary>
        /// <param name="removeClient">Callback for deregister this UdpConnection.</param>
        /// <param name="connctionPort">The connection port.</param>
        /// <param name="clientAdddress">The client's address.</param>
        /// <param name="clientPort">The client's port.</param>
        /// <param name="initPackage">The package, the client has send in first time.</param>
        public UdpConnection(Action<UdpConnection> removeClient, int connctionPort, string clientAdddress, int clientPort, byte[] initPackage)
        {
            this.removeClientFromServer = removeClient;
            // Binding to IPAddress.Any on the port from the server gives each device its own local
            // port, separate from the announce port.
            localEndpoint = new IPEndPoint(IPAddress.Any, connctionPort);
            IPAddress destAddr = IPAddress.Parse(clientAdddress);
            remoteEndpoint = new IPEndPoint(destAddr, clientPort);
            this.initPackage = initPackage;
        }

        /// <summary>
        /// Gets the address of the remote client.
        /// </summary>
        public string RemoteAddress
        {
            get
            {
                return remoteEndpoint.Address.ToString();
            }
        }

        /// <summary>
        /// Gets the port number used at the remote client.
        /// </summary>
        public int RemotePort
        {
            get
            {
                return remoteEndpoint.Port;
            }
            set
            {
                remoteEndpoint.Port = value;
            }
        }


        /// <summary>
        /// Only set by the constructor that takes a connection port; with the other constructors
        /// it is 0, any free port.
        /// </summary>
        public int LocalPort
        {
            get
            {
                return localEndpoint.Port;
            }
        }

        /// <summary>
        /// Creates a new socket during initialization.
        /// 
        /// Because it is a server side connection, there is no need to connect explicit to the remote endpoint. 
        /// Instead we need to bind to our own endpoint.      
        /// </summary>
        public void Open()
        {
            // A socket passed to the constructor is kept as it is; only a connection without one
            // binds a new socket here.
            if (clientSock == null)
            {
                clientSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                clientSock.Bind(localEndpoint);
                // After 5000 ms without data ReceiveFrom throws a SocketException, which Recv
                // reports as ConnectionLostException.
                clientSock.ReceiveTimeout = 5000; //ms
            }
        }

        public bool IsConnected
        {
            get 
            {
                // Throws NullReferenceException before Open when no socket was passed in.
                return clientSock.IsBound;
            }
        }

        public int Send(byte[] data, int size)
        {
            int sent = 0;
            try
            {
                // Every send goes to the current remote endpoint, which Recv may have moved to a
                // new port.
                sent = clientSock.SendTo(data, 0, size, SocketFlags.None, remoteEndpoint);
            }
            catch
            {
                // Any failure, including a bad size or a closed socket, is reported as a lost
                // connection.
                throw new ConnectionLostException();
            }
            return sent;
        }

        public byte[] Recv()
        {
            byte[] next;

            // The stored first packet is returned whole and only once; later calls read from the
            // socket.
            if (initPackage != null)
            {
                next = initPackage;
                initPackage = null;
                return next;
            }
            try
            {
                // Read into a buffer of the full receive buffer size, then cut to the datagram's
                // length.
                next = new Byte[clientSock.ReceiveBufferSize];
                EndPoint endp = remoteEndpoint;
                int n = clientSock.ReceiveFrom(next, next.Length, SocketFlags.None, ref endp);
                Array.Resize(ref next, n);
                return next;
            }
            catch (SocketException)
            {
                throw new ConnectionLostException();
            }
            catch (SystemException)
            {
                throw new InvalidParameterException();
            }
        }

        /// <summary>
        /// Will read data from the connection stream. It take out all received bytes and let them
        /// drain away in the destination buffer. If the buffer it too large, ReceiveFrom of Socket()
        /// will take as much bytes as the protocol can deliver.
        /// Works through the remote endpoint.
        /// </summary>
        /// <param name="destination"> The buffer to read the data in.</param>
        /// <param name="size"> How many bytes will placed in the buffer.</param>
        /// <returns> Amount of bytes received.</returns>
        public int Recv(byte[] destination, int size)
        {
            // size may not exceed the buffer, otherwise the copy or receive would run past it.
            if (destination.Length < size)
            {
                throw new InvalidParameterException();
            }
            // Retrieve spare package.
            if (initPackage != null)
            {
                // copy what is in initPackage.
                int n = size;
                // At most size bytes are taken; for example a 100-byte first packet read with size
                // 40 returns 40 now and keeps 60 for the next call.
                if (size > initPackage.Length)
                {
                    n = initPackage.Length;
                }
                Array.Copy(initPackage, destination, n);
                if (n < initPackage.Length)
                {
                    // remove used memory
                    int remaining = initPackage.Length - n;
                    Byte[] rest = new byte[remaining];
                    Array.Copy(initPackage, n, rest, 0, remaining);
                    // futher copies
                    initPackage = rest;
                }
                else
                {
                    initPackage = null;
                }
                // A call served from the stored packet never touches the socket, even if fewer
                // than size bytes were left.
                return n;
            }

            if (destination.Length < size)
            {
                throw new InvalidParameterException();
            }
            // Normal read operation.
            try
            {
                EndPoint endp = remoteEndpoint;
                int result = clientSock.ReceiveFrom(destination, size, SocketFlags.None, ref endp);
                // The device may answer from another port; the remote port follows the last sender
                // so that later sends reach it.
                if (((IPEndPoint)endp).Port != remoteEndpoint.Port)
                {
                    remoteEndpoint.Port = ((IPEndPoint)endp).Port;
                }
                return result;
            }
            catch (SocketException)
            {
                throw new ConnectionLostException();
            }
            catch (SystemException)
            {
                throw new InvalidParameterException();
            }
        }

        public void Close()
        {
            clientSock.Close();
            // The server callback frees the local port and forgets the address, so the same device
            // can be accepted again.
            removeClientFromServer(this);
        }

    }
}
