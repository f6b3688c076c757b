/*
 * Shows error text in a blocking WPF message box with an OK button and stop icon.
 */
using System.Windows;

namespace Velretra.UI.Common
{
    public class DialogService: IDialogService
    {
        public void ShowErrorDialog(string message)
        {
            MessageBox.Show(message, "Velretra", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
