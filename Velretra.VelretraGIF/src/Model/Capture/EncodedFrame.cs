/*
 * Pairs a timestamp with one encoded frame's bytes; only the constructor sets them.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class EncodedFrame
    {
        public DateTimeOffset Timestamp { get; private set; }
        public byte[] Data { get; private set; }

        public EncodedFrame(DateTimeOffset timestamp, byte[] data)
        {
            Timestamp = timestamp;
            this.Data = data;
        }
    }
}
