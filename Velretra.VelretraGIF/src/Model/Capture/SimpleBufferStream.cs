/*
 * Keeps every added buffer in a list and reads them back in order through a movable position.
 * HasNextBuffer is true while Position is below the count: with 3 buffers, positions 0 to 2 can be
 * read, and position 3 ends the stream. Dispose and Reset both clear the list and rewind to 0.
 */
using System;
using System.Collections.Generic;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// バッファ群をストリームに見立てるクラス
    /// </summary>
    /// <typeparam name="T">格納するバッファの型</typeparam>
    public class SimpleBufferStream<T> : IBufferStream<T>, IDisposable where T : Buffer
    {
        private readonly List<T> _buffers = new List<T>();
        public long Position { get; set; }
        public long BufferCount => _buffers.Count;
        public bool HasNextBuffer => Position <= BufferCount - 1;

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Reset();
            }
        }

        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// バッファを追加する
        /// </summary>
        /// <param name="buffer">追加されるバッファ</param>
        public void AddBuffer(T buffer)
        {
            _buffers.Add(buffer);
        }

        /// <summary>
        /// 次のバッファを取り出す
        /// </summary>
        /// <returns>次のバッファ</returns>
        public T GetNextBuffer()
        {
            if (!HasNextBuffer)
            {
                throw new InvalidOperationException("There are no more buffers");
            }

            // Position is a long but is cast to int to index the list.
            T buffer = _buffers[(int) Position];
            Position += 1;
            return buffer;
        }

        /// <summary>
        /// 最初に状態をリセットする
        /// </summary>
        public void Reset()
        {
            _buffers.Clear();
            Position = 0;
        }
    }
}
