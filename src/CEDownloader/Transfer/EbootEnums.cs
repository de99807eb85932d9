namespace CEDownloader.Transfer
{
    /// <summary>
    /// EDBG services.
    /// </summary>
    public enum EbootServices : byte
    {
        Admin = 0xFF
    }

    /// <summary>
    /// EDBG commands of the Admin service.
    /// </summary>
    public enum EbootCommands : byte
    {
        BootMe = 0,
        Jump = 2
    }
}
