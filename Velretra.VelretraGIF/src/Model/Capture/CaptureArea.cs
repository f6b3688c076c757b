/*
 * Holds a rectangle's position and size together with a Scale value.
 */
namespace Velretra.VelretraGIF.Model.Capture
{
    public class CaptureArea
    {
        public int X { get; private set; }

        public int Y { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public Scale Scale { get; private set; }

        /// <summary>
        /// All five values are fixed here and read-only outside; no checks are made, so zero or
        /// negative sizes are kept as given.
        /// </summary>
        public CaptureArea(int x, int y, int width, int height, Scale scale)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
            this.Scale = scale;
        }
    }
}
