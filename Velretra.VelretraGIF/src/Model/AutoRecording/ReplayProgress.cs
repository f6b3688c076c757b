/*
 * Merges progress from the finalizing, encoding and uploading stages into one percentage. Each
 * stage reports through its own IProgress, which stores that stage's latest value and then passes
 * the weighted total to the handler.
 */
using System;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    internal class ReplayProgress
    {
        private readonly Action<int> _handler;
        private int _finalizing;
        private int _encode;
        private int _upload;

        public IProgress<int> FinalizingProgress { get; private set; }
        public IProgress<int> EncodeProgress { get; private set; }
        public IProgress<int> UploadProgress { get; private set; }

        public ReplayProgress(Action<int> handler)
        {
            _handler = handler;
            _finalizing = 0;
            _encode = 0;
            _upload = 0;
            FinalizingProgress = new Progress<int>(p =>
            {
                _finalizing = p;
                UpdateProgress();
            });
            EncodeProgress = new Progress<int>(p =>
            {
                _encode = p;
                UpdateProgress();
            });
            UploadProgress = new Progress<int>(p =>
            {
                _upload = p;
                UpdateProgress();
            });
        }

        private void UpdateProgress()
        {
            // 完成時にちゃんと100%になるように (w
            _handler((_finalizing + 6 * _encode + 3 * _upload) / 10);
        }
    }
}
