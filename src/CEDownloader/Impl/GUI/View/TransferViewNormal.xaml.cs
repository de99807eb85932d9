/*
 * Code-behind of the transfer panel; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace CEDownloader.Impl.GUI.View
{
    // Interaction logic for TransferViewNormal.xaml
    public partial class TransferViewNormal : UserControl
    {
        public TransferViewNormal()
        {
            InitializeComponent();
        }
    }
}
