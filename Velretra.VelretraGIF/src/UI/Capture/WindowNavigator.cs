/*
 * Opens the Media Feature Pack information dialog modally, with a view model built on a new
 * WindowsVersionChecker. The method is virtual, so a subclass can replace it.
 */
using System.Windows;
using Velretra.Base.Utils;
using Velretra.VelretraGIF.UI.Init;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class WindowNavigator
    {
        public virtual void ShowMediaFeaturePackInfoDialog()
        {
            MediaFeaturePackInfoDialog dialog = new MediaFeaturePackInfoDialog
            {
                DataContext = new MediaFeaturePackInfoDialogViewModel(new WindowsVersionChecker())
            };
            dialog.ShowDialog();
        }
    }
}
