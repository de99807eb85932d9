namespace CEDownloader.Connection
{
    /// <summary>
    /// Takes each new connection that a server accepts.
    /// </summary>
    public interface IRegister
    {
        void RegisterClient(IConnection connection);
    }
}
