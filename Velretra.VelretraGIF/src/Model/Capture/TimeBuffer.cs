using System;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// タイムスタンプ付きMJPEGバッファ
    /// </summary>
    public class TimeBuffer : Buffer
    {
        /// <summary>
        /// バッファが生成された時刻
        /// </summary>
        public DateTimeOffset Timestamp { get; private set; }

        /// <summary>
        /// 指定したバッファを格納し、バッファ内容を指定した時刻で上書きする
        /// </summary>
        /// <param name="timestamp">バッファが生成された時刻</param>
        /// <param name="data">バッファ内容</param>
        public TimeBuffer(DateTimeOffset timestamp, byte[] data) : base(data)
        {
            // Data goes to the base unchanged. The timestamp is kept alongside it and cannot
            // change after construction.
            Timestamp = timestamp;
        }
    }
}
