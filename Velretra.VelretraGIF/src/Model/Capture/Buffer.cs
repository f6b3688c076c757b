/*
 * Wraps a byte array, storing the given array reference without copying.
 */
namespace Velretra.VelretraGIF.Model.Capture
{
    public class Buffer
    {
        public byte[] Data { get; private set; }

        public Buffer(byte[] data)
        {
            this.Data = data;
        }
    }
}
