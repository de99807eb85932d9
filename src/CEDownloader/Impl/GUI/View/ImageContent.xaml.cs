using System.Windows;
using CEDownloader.Impl.GUI.ViewModel;
using System.Windows.Controls;

namespace CEDownloader.Impl.GUI.View
{
    // Interaction logic for ImageContent.xaml
    public partial class ImageContent : Window
    {
        public ImageContent()
        {
            InitializeComponent();
        }

        // This method needs to be implemented as part of the codebeside,
        // it handles the SelectedItemChanged event of the TreeView.
        // This should not break the MVVM pattern (hopefully) because the registry is not part
        // of the GUI, but of the backend application... 
        private void OnRegistryKeySelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Throws if DataContext is not an ImageContentVM. The event args are passed on
            // unchanged.
            ImageContentVM viewModel = (ImageContentVM)DataContext;
            viewModel.OnRegistryKeySelected(e);
        }
    }
}
