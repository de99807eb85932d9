/*
 * Starts the application by creating a MainWindowModel and calling its Initialize after the base
 * startup work has run.
 */
using CEDownloader.Impl.GUI.Model;
using System.Windows;

namespace CEDownloader
{
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindowModel mainWindowModel = new MainWindowModel();
            mainWindowModel.Initialize();
        }
    }
}
