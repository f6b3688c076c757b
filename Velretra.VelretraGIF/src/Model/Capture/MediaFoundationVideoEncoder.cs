/*
 * Turns a recorded MJPEG AVI into an H.264 MP4 through a Media Foundation sink writer. Encode
 * reads all frames with AviFrameReader and fixes an even output size and the frame timing. It then
 * declares an H.264 output stream and an RGB32 input type on the writer. Each JPEG is decoded and
 * scaled into an RGB32 buffer by CreateSample and written as a timed sample. SetVideoAttributes
 * gives both media types the same size, rate, interlace mode and aspect ratio.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.MediaFoundation;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// RecordedVideo の MJPEG フレームを Media Foundation のシンクライタで H.264 の MP4 にする
    /// </summary>
    public class MediaFoundationVideoEncoder : IVideoEncoder
    {
        /// <summary>
        /// Upper bounds passed to VideoSizeCalculator when it picks the output size.
        /// </summary>
        private const int MaxWidth = 1920;
        private const int MaxHeight = 1080;
        /// <summary>
        /// Average bit rate, in bits per second, set on the H.264 output type.
        /// </summary>
        private const int BitRate = 4000000;

        private static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        private static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        private static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        private static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static readonly Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        private const int MFVideoInterlace_Progressive = 2;

        /// <summary>
        /// Starts Media Foundation; Encode calls this again on its worker thread before every
        /// encode.
        /// </summary>
        public void Initialize()
        {
            MediaFoundationApi.Startup();
        }

        public Task Encode(RecordedVideo video, string outputFilePath, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // All work, including the JPEG decoding and the COM calls, runs on a thread-pool
            // thread. The returned task completes when the MP4 is finalized, or faults.
            return Task.Run(() =>
            {
                Initialize();
                new VideoSizeCalculator().Calculate(video.Width, video.Height, MaxWidth, MaxHeight, out var width, out var height);
                // Rounds each side down to an even number, so 1365×767 becomes 1364×766.
                width = width / 2 * 2;
                height = height / 2 * 2;
                // Every frame is loaded into memory before encoding starts.
                var frames = AviFrameReader.ReadFrames(video.VideoPath);
                // The frame rate is expressed as a ratio over 1000, so 29.97 fps gives 29970/1000.
                var frameRateNumerator = (int)Math.Round(video.Fps * 1000);
                // Length of one frame in 100-nanosecond units: 30 fps gives 333333.
                var frameDuration = (long)(10000000 / video.Fps);

                // The writer owns the output file and is released in finally, whether or not
                // writing completes.
                MediaFoundationInterop.MFCreateSinkWriterFromURL(outputFilePath, null, null, out var writer);
                try
                {
                    var outputType = MediaFoundationApi.CreateMediaType();
                    outputType.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    outputType.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, MFVideoFormat_H264);
                    outputType.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, BitRate);
                    SetVideoAttributes(outputType, width, height, frameRateNumerator);
                    // The stream index returned here addresses both the input type and every
                    // sample written below.
                    writer.AddStream(outputType, out var streamIndex);

                    var inputType = MediaFoundationApi.CreateMediaType();
                    inputType.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    inputType.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, MFVideoFormat_RGB32);
                    // Rows are packed with no padding at 4 bytes per pixel, so a width of 1280
                    // gives a stride of 5120.
                    inputType.SetUINT32(MF_MT_DEFAULT_STRIDE, width * 4);
                    SetVideoAttributes(inputType, width, height, frameRateNumerator);
                    // The input type differs from the output type only in subtype and stride, so
                    // the writer converts the RGB32 frames to H.264.
                    writer.SetInputMediaType(streamIndex, inputType, null);

                    // Comes after every stream and input type is set and before the first
                    // WriteSample.
                    writer.BeginWriting();
                    for (var i = 0; i < frames.Count; i++)
                    {
                        // Cancellation is checked once per frame; throwing here skips DoFinalize.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }
                        // Frame i starts at i × frameDuration, so at 30 fps the third frame (i =
                        // 2) starts at 666666.
                        var sample = CreateSample(frames[i], width, height, i * frameDuration, frameDuration);
                        writer.WriteSample(streamIndex, sample);
                        Marshal.ReleaseComObject(sample);
                        // With 3 frames this reports 33, 66 and 100; with no frames nothing is
                        // reported.
                        progress?.Report((i + 1) * 100 / frames.Count);
                    }
                    writer.DoFinalize();
                }
                finally
                {
                    Marshal.ReleaseComObject(writer);
                }
            });
        }

        private static void SetVideoAttributes(IMFMediaType mediaType, int width, int height, int frameRateNumerator)
        {
            mediaType.SetUINT32(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
            // Packs two 32-bit values into one 64-bit attribute, width high and height low:
            // 1280×720 gives (1280 << 32) | 720.
            mediaType.SetUINT64(MF_MT_FRAME_SIZE, ((long)width << 32) | (uint)height);
            // Same packing for the rate: numerator high, the fixed denominator 1000 low.
            mediaType.SetUINT64(MF_MT_FRAME_RATE, ((long)frameRateNumerator << 32) | 1000);
            // Square pixels, 1:1.
            mediaType.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1);
        }

        private static IMFSample CreateSample(byte[] jpeg, int width, int height, long time, long duration)
        {
            // Decodes the JPEG and stretches it onto a bitmap of exactly the output size, so a
            // frame whose recorded size differs from the even output size still fills the frame.
            using (var source = new Bitmap(new MemoryStream(jpeg)))
            using (var frame = new Bitmap(width, height, PixelFormat.Format32bppRgb))
            {
                using (var graphics = Graphics.FromImage(frame))
                {
                    graphics.DrawImage(source, 0, 0, width, height);
                }

                // One tightly packed RGB32 frame: 1280×720 gives 3,686,400 bytes.
                var size = width * height * 4;
                var buffer = MediaFoundationApi.CreateMemoryBuffer(size);
                buffer.Lock(out var pointer, out _, out _);
                var bits = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                var row = new byte[width * 4];
                // Copies row by row because the bitmap's Stride may differ from width × 4, while
                // the buffer uses exactly width × 4 per row, top row first.
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, pointer + y * row.Length, row.Length);
                }
                frame.UnlockBits(bits);
                buffer.Unlock();
                // Marks how many bytes of the buffer hold frame data.
                buffer.SetCurrentLength(size);

                var sample = MediaFoundationApi.CreateSample();
                sample.AddBuffer(buffer);
                // The sample holds its own reference to the buffer, so the local reference is
                // released.
                Marshal.ReleaseComObject(buffer);
                // Time and duration are in 100-nanosecond units. Encode releases the returned
                // sample after writing it.
                sample.SetSampleTime(time);
                sample.SetSampleDuration(duration);
                return sample;
            }
        }
    }
}
