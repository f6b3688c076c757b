/*
 * Turns a RecordedVideo into an encoded video file.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
    public interface IVideoEncoder
    {
        /// <summary>
        /// エンコーダを使えるようにする。使えない環境（Media Foundation がない N エディションなど）では例外を投げる
        /// </summary>
        void Initialize();

        /// <summary>
        /// MediaFoundationVideoEncoder reports progress as a 0–100 percentage and throws
        /// TaskCanceledException on cancellation.
        /// </summary>
        Task Encode(RecordedVideo video, string outputFilePath, IProgress<int> progress, CancellationToken cancellationToken);
    }
}
