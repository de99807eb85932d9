/*
 * Loads the bundled license RTF into the about window's licenseDoc when the window is built, and
 * reports any load failure in a message box.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Resources;

namespace CEDownloader.Impl.GUI
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            try
            {
                // The range spans all of licenseDoc, so loading into it replaces its whole
                // content.
                TextRange licensedocument = new TextRange(licenseDoc.ContentStart, licenseDoc.ContentEnd);
                Uri resURL = new Uri("Resources\\License.rtf", UriKind.RelativeOrAbsolute);
                StreamResourceInfo sri = Application.GetResourceStream(resURL);
                // The using block disposes the resource stream once the RTF is read.
                using (System.IO.Stream licenseStream = sri.Stream)
                {
                    licensedocument.Load(licenseStream, DataFormats.Rtf);
                }
            }
            catch (SystemException e)
            {
                // The window still opens after a load error.
                MessageBox.Show(e.Message, "Help Error");
            }
        }
    }
}
