/*
 * Creates the program's windows and views from fixed names through a switch, so callers pick a
 * window by a string. An unknown name throws ArgumentException with the unknown-window text as its
 * message.
 */
using System;
using System.Windows;
using CEDownloader.Impl.GUI.View;

namespace CEDownloader.Impl.GUI
{
    /// <summary>
    /// Creates the program's windows and views by name; each call gives a new instance.
    /// </summary>
    public static class WindowFactory
    {
        public static Window CreateWindow(string name)
        {
            switch (name)
            {
                case "MainWindow":
                    return new MainWindow();
                case "HelpWindow":
                    return new Help();
                case "AboutWindow":
                    return new About();
                case "TerminalWindow":
                    return new TerminalWindow();
                case "ImageContentWindow":
                    return new ImageContent();
                case "SaveConfigurationWindow":
                    return new SaveConfiguration();
                default:
                    // The name goes in as the exception's parameter name, not into its message.
                    throw new ArgumentException(StringPool.Instance.ErrorString(ErrorStrings.UnknownWindow), name);
            }
        }

        public static FrameworkElement CreateFrameworkElement(string name)
        {
            // This is the only view that can be made by name.
            if (name == "TransferViewNormal")
            {
                return new TransferViewNormal();
            }
            throw new ArgumentException(StringPool.Instance.ErrorString(ErrorStrings.UnknownWindow), name);
        }
    }
}
