/*
 * Builds a help window and fills its rich text document from the bundled help.rtf resource,
 * showing any load error in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Windows.Resources;

namespace CEDownloader
{
	/// <summary>
	/// Interaction logic for Help.xaml
	/// </summary>
	public partial class Help : Window
	{

		public Help ()
		{
	        // Must run before the try block, since it creates rtfdoc.
	        this.InitializeComponent();

			try {
			TextRange r = new TextRange (rtfdoc.ContentStart, rtfdoc.ContentEnd);
			StreamResourceInfo info = Application.GetResourceStream(new Uri("Resources\\help.rtf", UriKind.RelativeOrAbsolute));
			using (Stream helpStream = info.Stream) {
			r.Load (helpStream, DataFormats.Rtf);
			}
			}
			catch (SystemException ex) {
            	MessageBox.Show (ex.Message, "Help Error");
			}
		}

	}
}
