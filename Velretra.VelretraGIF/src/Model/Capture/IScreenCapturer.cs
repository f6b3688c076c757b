/*
 * Draws one capture of a screen area into a bitmap the caller supplies, optionally with the cursor
 * and a watermark.
 */
using System.Drawing;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
    public interface IScreenCapturer
    {
        Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark);
    }
}
