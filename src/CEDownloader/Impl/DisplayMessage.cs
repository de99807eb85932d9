/*
 * Shows messages through the WPF MessageBox behind one shared instance; the three-argument
 * overload turns a MessageIcons value into a MessageBoxImage and shows an OK button.
 */
using System.Windows;

namespace CEDownloader.Impl
{
    public enum MessageIcons
    {
        ErrorIcon
    }

    /// <summary>
    /// Shows a message to the user in a message box.
    /// </summary>
    public class DisplayMessage
    {
        private static readonly DisplayMessage instance = new DisplayMessage();

        private DisplayMessage()
        {
        }

        public static DisplayMessage Instance
        {
            get { return instance; }
        }

        public void Show(string title, string text)
        {
            MessageBox.Show(text, title);
        }

        public void Show(string title, string text, MessageIcons icon)
        {
            MessageBoxImage image = MessageBoxImage.None;
            // Any other icon shows no image.
            if (icon == MessageIcons.ErrorIcon)
            {
                image = MessageBoxImage.Error;
            }
            MessageBox.Show(text, title, MessageBoxButton.OK, image);
        }
    }
}
