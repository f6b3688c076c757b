/*
 * Scales a video size to fit within a maximum width and height while keeping its aspect ratio,
 * rounding scaled results down to even numbers.
 */
namespace Velretra.VelretraGIF.Model.Capture
{
    public class VideoSizeCalculator
    {
        public void Calculate(int videoWidth,
            int videoHeight,
            int maxWidth,
            int maxHeight,
            out int outputWidth,
            out int outputHeight)
        {
            int? temporaryWidth = null;
            int? temporaryHeight = null;
            // Width is fitted first. Height is then checked against the scaled height, or against
            // the original height if width needed no change. For example, 1920x1080 with max
            // 1280x1280 gives 1280x720, and 1000x2000 with max 1280x720 gives 360x720.
            double ratioHeightByWidth = (double)videoHeight / videoWidth;
            if (videoWidth > maxWidth)
            {
                temporaryWidth = maxWidth;
                temporaryHeight = (int)(ratioHeightByWidth * temporaryWidth);
            }

            if (temporaryHeight > maxHeight ||
                (temporaryHeight == null && videoHeight > maxHeight))
            {
                temporaryHeight = maxHeight;
                temporaryWidth = (int)(maxHeight / ratioHeightByWidth);
            }

            // Even rounding applies only when scaling happened; an unscaled size is returned
            // unchanged, even if it is odd.
            if (temporaryWidth != null)
            {
                outputWidth = temporaryWidth.Value / 2 * 2;
                outputHeight = temporaryHeight.Value / 2 * 2;
            }
            else
            {
                outputWidth = videoWidth;
                outputHeight = videoHeight;
            }
        }
    }
}
