/*
 * Immutable description of one finished recording before encoding. It holds the MJPEG AVI path
 * with its pixel size, scale, length and frame rate, plus the file paths for system and microphone
 * audio. RecordedVideoUploader skips an audio path that is null, and MediaFoundationVideoEncoder
 * times frames from Fps.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// 録画された（まだエンコードされていない）動画と音声のファイル
    /// </summary>
    public class RecordedVideo
    {
        public enum EncodingFormat
        {
            /// <summary>
            /// The only value, matching the AVI frames that AviFrameReader parses.
            /// </summary>
            Mjpg
        }

        public EncodingFormat Format { get; private set; }
        public string VideoPath { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public Scale Scale { get; private set; }
        public TimeSpan ElapsedTime { get; private set; }
        public double Fps { get; private set; }
        public string SystemAudioPath { get; private set; }
        public string MicAudioPath { get; private set; }

        public RecordedVideo(EncodingFormat format, string videoPath, int width, int height, Scale scale, TimeSpan elapsedTime, double fps, string systemAudioPath, string micAudioPath)
        {
            Format = format;
            VideoPath = videoPath;
            Width = width;
            Height = height;
            Scale = scale;
            ElapsedTime = elapsedTime;
            Fps = fps;
            SystemAudioPath = systemAudioPath;
            MicAudioPath = micAudioPath;
        }
    }
}
