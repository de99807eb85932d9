namespace CEDownloader.Transfer
{
    /// <summary>
    /// A command for the device, in the form it is sent.
    /// </summary>
    public interface ICommand
    {
        byte[] Data { get; }
    }
}
