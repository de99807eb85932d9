using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using CEDownloader.Impl;

namespace CEDownloader.Connection.Upd
{
    /// <summary>
    /// Store's asynchronous UDP callback parameters 
    /// </summary>
    class UdpParams
    {
        /// <summary>
        /// The socket and endpoint are carried as async state, because the callback runs on another
        /// thread and has no other way to reach them.
        /// </summary>
        public UdpParams(Socket s, EndPoint e)
        {
            this.Sock = s;
            this.EndPoint = e;
        }

        public UdpParams(Socket s, EndPoint e, AutoResetEvent finsihedEvent)
        {
            this.Sock = s;
            this.EndPoint = e;
            this.FinishedEvent = finsihedEvent;
        }

        public EndPoint EndPoint { get; set; }
        public Socket Sock { get; set; }
        public AutoResetEvent FinishedEvent { get; set; }
        public UdpConnection NewConnection { get; set; }
    }

    /// <summary>
    /// Provides UDP communication with a special designed UDP-Traffic. Creates a connection for each new client.
    /// </summary>
    public class UdpServer
    {
        // server's socket
        private Socket server;
        // server's port
        private IPEndPoint endpoint;
        // asynchronous operation in progress
        private bool isReadPending;
        private IAsyncResult lastResult;
        /// <summary>
        /// Shared by every BeginReceiveFrom; ReadCallback copies out the received bytes before the
        /// next read may reuse it.
        /// </summary>
        private byte[] clientRequestDataBuffer;
        private EndPoint remote;
        private AutoResetEvent asyncReadFinished;
        private UdpParams currentAsyncReadParams;
        private IRegister clientRegister;
        private Thread scanThread;
        private bool abortScan;
        /// <summary>
        /// In ms; how long RunServer waits before it checks abortScan again.
        /// </summary>
        private int timeout = 2000;
        /// <summary>
        /// Holds one entry per device IP address, so a second device behind the same address gets
        /// no new connection until the first is removed.
        /// </summary>
        private List<string> clientList;
        private Action<UdpConnection> doRemoveConnection;

        /// <summary>
        /// Creates a new instance of UdpServer class.
        /// </summary>
        /// <param name="clientRegister">Register for the new client connections.</param>
        public UdpServer(IRegister clientRegister)
        {
            this.clientRegister = clientRegister;
            clientList = new List<string>();
            // A single delegate is stored so that every connection calls back into this server
            // instance.
            doRemoveConnection = this.RemoveClient;
        }

        /// <summary>
        /// Initializes the server endpoint and network connection.
        /// </summary>
        /// <param name="port">The port to listen at.</param>
        public void Initialize(int port)
        {
            // create our server endpoint and bind it to network connection
            server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            endpoint = new IPEndPoint(IPAddress.Any, port);
            try
            {
                server.Bind(endpoint);
            }
            catch
            {
                throw new SystemResouceException(server, StringPool.Instance.ErrorString(ErrorStrings.SetupServerFailed));
            }
            // inital values
            this.asyncReadFinished = new AutoResetEvent(false);
            this.clientRequestDataBuffer = new byte[1024];
            this.abortScan = false;
            this.isReadPending = false;
        }

        /// <summary>
        /// Shutdowns the server and closes all open the connection to the client.
        /// </summary>
        public void StopServer()
        {
            // Set before the socket is closed, so the scan loop ends once the pending read fails
            // or its wait times out.
            this.abortScan = true;
            if (server != null)
            {
                // Closing the socket ends the pending BeginReceiveFrom; its callback gets
                // ObjectDisposedException and returns quietly.
                server.Close();
            }
            if (this.scanThread != null && this.scanThread.IsAlive)
            {
                this.scanThread.Join();
                this.scanThread = null;
            }
        }


        /// <summary>
        /// Initializes the asynchron listenig server for incoming client requests.
        /// </summary>
        public bool StartServer()
        {
            this.scanThread = new Thread(this.RunServer);
            this.scanThread.Start();
            return true;
        }

        /// <summary>
        ///  The callback function for receiving messages successfully. 
        /// </summary>
        /// <param name="ar">Asynchronous operational state.</param>
        private void ReadCallback(IAsyncResult ar)
        {
            byte[] clientData = null;
            int n;
            UdpParams par = (UdpParams)ar.AsyncState;
            EndPoint sender = par.EndPoint;

            try
            {
                // get received bytes for offline processing
                n = par.Sock.EndReceiveFrom(ar, ref sender);
                clientData = new byte[n];
                // Only the n bytes actually received are passed on, not the whole 1024-byte
                // buffer.
                Array.Copy(this.clientRequestDataBuffer, clientData, n);
            }
            catch (ObjectDisposedException)
            {
                // shutdown calling
                return;
            }
            catch (SystemException e)
            {
                // Set first, so the server goes on listening while the message is shown.
                par.FinishedEvent.Set();
                DisplayMessage.Instance.Show(StringPool.Instance.ErrorString(ErrorStrings.InternalError), e.Message, MessageIcons.ErrorIcon);
                return;
            }

            IPEndPoint ep = (IPEndPoint)sender;
            string address = ep.Address.ToString();
            // Closing connections remove their address from other threads. The lock is not held
            // while the client is registered, because that waits for the UI thread.
            bool isKnownClient;
            lock (this.clientList)
            {
                isKnownClient = this.clientList.Contains(address);
            }
            if (!isKnownClient)
            {
                // -1 means no port is free; the request is then dropped, and the device will be
                // seen again on its next packet.
                int port = PortManager.GetNextFreePort();
                // no free port, so do nothing
                if (-1 != port)
                {
                    UdpConnection connection = new UdpConnection(doRemoveConnection, port, address, ep.Port, clientData);
                    this.clientRegister.RegisterClient(connection);
                    lock (this.clientList)
                    {
                        this.clientList.Add(address);
                    }
                }
            }
            // allow waiter thread, to proceed its listening
            par.FinishedEvent.Set();
        }


        /// <summary>
        /// Sets the time out for the client.
        /// </summary>
        public int Timeout
        {
            set
            {
                this.timeout = value;
            }
        }


        public void RemoveClient(UdpConnection connection)
        {
            if (connection != null)
            {
                if (connection.IsConnected)
                {
                    // The port is only handed back if the socket was bound, because a connection
                    // that never opened has not used it.
                    PortManager.FreePort(connection.LocalPort);
                }
                lock (this.clientList)
                {
                    this.clientList.Remove(connection.RemoteAddress);
                }
            }
        }

        /// <summary>
        /// Listen to accessing clients on the announce port.
        /// </summary>
        private void RunServer()
        {
            // client endpoint needed as state object while polling
            do
            {
                try
                {
                    // After a timeout the read is still pending, so no second BeginReceiveFrom is
                    // started on the same buffer.
                    if (!this.isReadPending)
                    {
                        // onyl on thread creates reference to it. Reference is kept in UdpParms.
                        remote = new IPEndPoint(IPAddress.Any, 0);
                        // stores server details
                        currentAsyncReadParams = new UdpParams(server, remote, this.asyncReadFinished);
                        // setup callback as delegate
                        AsyncCallback callback = new AsyncCallback(this.ReadCallback);
                        // start async read
                        lastResult = server.BeginReceiveFrom(clientRequestDataBuffer, 0, clientRequestDataBuffer.Length,
                            SocketFlags.None, ref remote, callback, currentAsyncReadParams);
                        // only one runner allowed at the same time
                        this.isReadPending = true;
                    }
                    // wait for incoming
                    if (this.asyncReadFinished.WaitOne(this.timeout))
                    {
                        // callback has finished listening
                        this.isReadPending = false;
                    }
                }
                catch (SocketException se)
                {
                    DisplayMessage.Instance.Show(StringPool.Instance.ErrorString(ErrorStrings.NotInitialized), se.Message, MessageIcons.ErrorIcon);
                    break;
                }
                // because we used for one BeginReceiveFrom operation only one endpoint
                // to send data to. So we will not receive a close of connection.
                catch (SystemException sse)
                {
                    string text = sse.Message + "\n" +
                        StringPool.Instance.ErrorString(ErrorStrings.ShutdownServer);
                    DisplayMessage.Instance.Show(StringPool.Instance.ErrorString(ErrorStrings.SimpleError),
                        text, MessageIcons.ErrorIcon);
                    break;
                }
            }
            while (!this.abortScan);
        }


    }
}
