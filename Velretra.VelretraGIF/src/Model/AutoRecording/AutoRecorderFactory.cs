/*
 * Builds one ScreenRecorder per replay, using the shared capturer, a new MotionJpegWriter each
 * time, and the given limitDuration. Each replay therefore writes through its own writer.
 */
using System;
using Velretra.Base;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    /// <summary>
    /// インスタントリプレイ1回分の、最後の一定時間だけを残すレコーダを作る
    /// </summary>
    public class AutoRecorderFactory
    {
        private readonly IScreenCapturer _screenCapturer;
        private readonly IPathProvider _pathProvider;

        public AutoRecorderFactory(IScreenCapturer screenCapturer, IPathProvider pathProvider)
        {
            _screenCapturer = screenCapturer;
            _pathProvider = pathProvider;
        }

        public ScreenRecorder Create(TimeSpan limitDuration)
        {
            return new ScreenRecorder(_screenCapturer, new MotionJpegWriter(_pathProvider), limitDuration);
        }
    }
}
