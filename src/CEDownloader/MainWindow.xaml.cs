/*
 * Main ribbon window; on closing, it passes the close to its view model.
 */
using System.Windows;
using System.ComponentModel;
using CEDownloader.Impl.GUI.ViewModel;

namespace CEDownloader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Controls.Ribbon.RibbonWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // DataContext must hold a MainWindowVM, or this line or the call below throws.
            MainWindowVM vm = (MainWindowVM)this.DataContext;
            vm.OnCloseApplication(null);
        }

    }
}
