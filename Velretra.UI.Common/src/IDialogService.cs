/*
 * Declares the error-message contract that DialogService fulfils with a WPF message box.
 */
namespace Velretra.UI.Common
{
    public interface IDialogService
    {
        void ShowErrorDialog(string message);
    }
}
