/*
 * Models the stages of a capture session as nested subclasses of one base type, so the current
 * stage is told apart by its runtime type; only the final waiting state carries data.
 */
namespace Velretra.VelretraGIF.Model
{
    public class CaptureSessionState
    {
        public class WatingForAreaSelect : CaptureSessionState
        { }

        public class Recording : CaptureSessionState
        { }

        public class RecordingPaused : CaptureSessionState
        { }

        public class RecordingPausing : CaptureSessionState
        { }

        public class RecordingFinalizing : CaptureSessionState
        { }

        public class RecordingCancelling : CaptureSessionState
        { }

        public class Encoding : CaptureSessionState
        { }

        public class Uploading : CaptureSessionState
        { }

        /// <summary>
        /// Carries the finished result, an ImageUrl of an outside type, plus an OpenBrowser flag.
        /// </summary>
        public class WatingForFinish : CaptureSessionState
        {
            public Velretra.Model.ImageURL ImageUrl { get; set; }

            public bool OpenBrowser { get; set; }
        }

        public class Exit : CaptureSessionState
        { }
    }
}
