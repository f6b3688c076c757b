/*
 * Combines separate encode and upload progress reports into one weighted value for a single
 * handler. Each reporter stores its latest value and then recomputes the total.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture
{
    internal class EncodeAndUploadProgress
    {
        readonly Action<int> _handler;
        int _encode;
        int _upload;

        public IProgress<int> EncodeProgress { get; private set; }
        public IProgress<int> UploadProgress { get; private set; }

        public EncodeAndUploadProgress(Action<int> handler)
        {
            _handler = handler;
            _encode = 0;
            _upload = 0;
            EncodeProgress = new Progress<int>(newEncode =>
            {
                _encode = newEncode;
                UpdateProgress();
            });
            UploadProgress = new Progress<int>(newUpload =>
            {
                _upload = newUpload;
                UpdateProgress();
            });
        }

        void UpdateProgress()
        {
            // Upload counts three times as much as encode. Encode 100 and upload 0 gives 25, and
            // both at 100 give 100. Integer division truncates.
            _handler(( _encode + 3 * _upload ) / 4);
        }
    }
}
