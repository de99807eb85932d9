namespace CEDownloader.Impl.GUI
{
    /// <summary>
    /// The method a command runs, given the command's parameter.
    /// </summary>
    public delegate void CommandDestination(object parameter);
}
