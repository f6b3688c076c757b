/*
 * Supplies the on and off images for a recording status icon.
 */
using System.Windows.Media;

namespace Velretra.VelretraGIF.UI.AutoRecording.Icon {
    interface IRecordingIconSource {
        ImageSource ImageOn { get; }
        ImageSource ImageOff { get; }
    }
}
