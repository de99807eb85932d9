/*
 * Code-behind for the save-configuration window, which only loads its XAML-defined content.
 */
using System.Windows;

namespace CEDownloader.Impl.GUI.View
{
    // Interaction logic for SaveConfiguration.xaml
    public partial class SaveConfiguration : Window
    {
        public SaveConfiguration()
        {
            InitializeComponent();
        }
    }
}
