/*
 * Informational dialog: its hyperlinks open in the external browser through ShellService, and the
 * OK button closes the window.
 */
using System.Windows;
using System.Windows.Navigation;
using Velretra.VelretraGIF.Model.Service;

namespace Velretra.VelretraGIF.UI.Init
{
    /// <summary>
    /// MediaFeaturePackInfoDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class MediaFeaturePackInfoDialog : Window
    {
        public MediaFeaturePackInfoDialog()
        {
            InitializeComponent();
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI; setting Handled stops the Hyperlink from trying to
            // navigate on its own.
            new ShellService().OpenUrlInBrowser(e.Uri.AbsoluteUri, true);
            e.Handled = true;
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
