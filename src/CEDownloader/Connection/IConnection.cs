namespace CEDownloader.Connection
{
    /// <summary>
    /// A connection to one device, as the transfer uses it.
    /// </summary>
    public interface IConnection
    {
        string RemoteAddress { get; }

        void Open();

        int Send(byte[] data, int size);

        byte[] Recv();

        int Recv(byte[] destination, int size);

        void Close();
    }
}
