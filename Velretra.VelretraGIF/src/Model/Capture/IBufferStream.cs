/*
 * A disposable buffer sequence that is appended to and read back in order through a settable
 * Position.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture {
    public interface IBufferStream<T> : IDisposable where T : Buffer {
        long Position { get; set; }
        long BufferCount { get; }
        bool HasNextBuffer { get; }
        void AddBuffer(T buffer);
        T GetNextBuffer();
        void Reset();
    }
}
