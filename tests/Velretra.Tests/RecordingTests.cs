/*
 * Tests for the recording pipeline. ScreenRecorder and MotionJpegWriter write AVI files from
 * frames made by fake capturers, while AutoRecordingSession uploads go to a local TestHttpServer.
 * The availability checker, the MP3 encoder and the video size calculator are checked on their
 * own. Tests that record run their body through TestSynchronizationContext.Run, so awaits continue
 * on one dedicated thread, much as on a UI thread. The fakes copy files instead of encoding and
 * return fixed metadata, and the AVI checks read 32-bit integers at fixed byte offsets in the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Xunit;

// The recorders wait on the thread pool for each frame: tests run one at a time, as the program records one thing at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velretra.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// Fake capturer that paints the whole bitmap one solid colour per call. The red channel is
        /// the running frame count modulo 256, so consecutive frames differ; frame 1 and frame 257
        /// both get red 1.
        /// </summary>
        internal class TestScreenCapturer : IScreenCapturer
        {
            /// <summary>
            /// Number of frames captured so far; it is incremented atomically, so concurrent calls
            /// each get their own count.
            /// </summary>
            public int Captured;

            public Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark)
            {
                using (var graphics = Graphics.FromImage(destBitmap))
                {
                    graphics.Clear(Color.FromArgb(Interlocked.Increment(ref Captured) % 256, 80, 160));
                }
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Fake video encoder that copies the recorded video to the output path unchanged. It
        /// throws OperationCanceledException if cancellation was already requested.
        /// </summary>
        internal class TestVideoEncoder : IVideoEncoder
        {
            public void Initialize()
            {
            }

            public Task Encode(RecordedVideo video, string outputFilePath, IProgress<int> progress, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Copy(video.VideoPath, outputFilePath);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Fake audio encoder that copies the input to the output, ignoring the bit rate and the
        /// token.
        /// </summary>
        internal class TestAudioEncoder : IAudioEncoder
        {
            public Task Encode(string inputFilePath, string outputFilePath, int bitRate, CancellationToken cancellationToken)
            {
                File.Copy(inputFilePath, outputFilePath);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Fixed foreground-window metadata; the auto-recording upload test looks for this title in
        /// the request body.
        /// </summary>
        internal class TestMetadataService : IMetadataService
        {
            public UploadMetadata GetForegroundWindowMetadata() => new UploadMetadata { Title = "Untitled - Notepad", App = "notepad" };
        }

        /// <summary>Like a UI thread's context: one thread runs what is posted, in order (ScreenRecorder posts its elapsed time there).</summary>
        internal class TestSynchronizationContext : SynchronizationContext
        {
            /// <summary>
            /// Queue of posted callbacks; the worker thread drains it for as long as the process
            /// lives, because nothing ever completes it.
            /// </summary>
            private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object)> _queue = new System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object)>();

            /// <summary>Runs the test's body on a new context, as the program runs on its UI thread.</summary>
            public static Task Run(Func<Task> body)
            {
                // Carries the body's result or exception back to the caller, since the body runs
                // on the context's own thread and not on the test thread.
                var done = new TaskCompletionSource<bool>();
                // Posting the body makes it start on the worker thread, where this context is
                // current, so each await inside it resumes on that same thread.
                new TestSynchronizationContext().Post(async _ =>
                {
                    try
                    {
                        await body();
                        done.SetResult(true);
                    }
                    catch (Exception e)
                    {
                        done.SetException(e);
                    }
                }, null);
                return done.Task;
            }

            private TestSynchronizationContext()
            {
                // One background thread per context; IsBackground lets the process exit while the
                // thread is blocked on the empty queue.
                new Thread(() =>
                {
                    // Set on the worker thread so that awaits started there capture this context
                    // and post their continuations back into the queue.
                    SetSynchronizationContext(this);
                    foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                    {
                        try
                        {
                            callback(state);
                        }
                        catch (Exception e)
                        {
                            // A failing callback is only printed, so one exception does not stop
                            // the loop; Run's own callback catches the body's exceptions itself.
                            Console.WriteLine(e);
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Post only enqueues the callback; it runs later, in posting order, on the worker
            /// thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            /// <summary>
            /// Returning this instance means every copy posts into the same queue and thread.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>
        /// A 64×48 capture rectangle at the screen origin with scale 1, shared by the recording and
        /// capture tests.
        /// </summary>
        internal static readonly CaptureArea Area = new CaptureArea(0, 0, 64, 48, new Scale(1, 1));

        /// <summary>
        /// Reads the 32-bit integer at byte 48, which these tests treat as the AVI frame count.
        /// </summary>
        private static int AviFrameCount(string path) => BitConverter.ToInt32(File.ReadAllBytes(path), 48);

        /// <summary>
        /// Reads the 32-bit integer at byte 132 and divides it by 1000; for example, a stored 10000
        /// gives a rate of 10.0.
        /// </summary>
        private static double AviFrameRate(string path) => BitConverter.ToInt32(File.ReadAllBytes(path), 132) / 1000.0;

        [Fact]
        public Task ScreenRecorder_RecordsPausesResumesAndFinishesIntoAnAvi() => TestSynchronizationContext.Run(async () =>
        {
            var recorder = new ScreenRecorder(new TestScreenCapturer(), new MotionJpegWriter(new PathProvider()));
            // The audio dictionary is empty, so no audio is recorded and SystemAudioPath is
            // expected to be null.
            recorder.StartRecording(Area, TimeSpan.FromMinutes(1), new Dictionary<AudioSource, bool>());
            await Task.Delay(600);
            await recorder.PauseRecording();
            await Task.Delay(400);
            recorder.ResumeRecording();
            await Task.Delay(600);
            var video = await recorder.FinishRecordingAsync();

            Assert.Equal(RecordedVideo.EncodingFormat.Mjpg, video.Format);
            Assert.Equal(64, video.Width);
            var frames = AviFrameCount(video.VideoPath);
            // The wide range allows for timing jitter in the frame count.
            Assert.InRange(frames, 3, 32);
            // About 1.2 s is recorded (600 ms + 600 ms), and the 400 ms pause is expected not to
            // count; the upper bound leaves room for slow runs.
            Assert.InRange(video.ElapsedTime.TotalSeconds, 0.9, 2.5);
            // The stored rate must equal the frame count divided by the elapsed time: 12 frames
            // over 1.2 s gives 10.
            Assert.Equal(frames / video.ElapsedTime.TotalSeconds, AviFrameRate(video.VideoPath), 0.01);
            // AviFrameReader must find exactly as many frames as the header declares.
            Assert.Equal(frames, VelretraGIF.Model.Capture.AviFrameReader.ReadFrames(video.VideoPath).Count);
            Assert.Null(video.SystemAudioPath);
            File.Delete(video.VideoPath);
        });

        [Fact]
        public Task ScreenRecorder_CancelLeavesNoFile() => TestSynchronizationContext.Run(async () =>
        {
            // Keeps every temporary path the writer asks for, so the test can check that none of
            // those files remains after cancelling.
            var pathProvider = new RecordingPathProvider();
            var recorder = new ScreenRecorder(new TestScreenCapturer(), new MotionJpegWriter(pathProvider));
            recorder.StartRecording(Area, TimeSpan.FromMinutes(1), new Dictionary<AudioSource, bool>());
            await Task.Delay(300);
            await recorder.CancelRecording();

            Assert.False(recorder.IsRecording);
            Assert.Empty(pathProvider.Paths.Where(File.Exists));
        });

        [Fact]
        public Task ScreenRecorder_ACaptureFaultReachesFinish() => TestSynchronizationContext.Run(async () =>
        {
            var recorder = new ScreenRecorder(new FailingScreenCapturer(), new MotionJpegWriter(new PathProvider()));
            recorder.StartRecording(Area, TimeSpan.FromMinutes(1), new Dictionary<AudioSource, bool>());
            await Task.Delay(300);

            // The capturer's fault is expected to surface only when finishing, wrapped in an
            // AggregateException.
            var e = await Assert.ThrowsAsync<AggregateException>(() => recorder.FinishRecordingAsync());
            Assert.Equal("The screen is locked", e.InnerException.Message);
        });

        internal class FailingScreenCapturer : IScreenCapturer
        {
            /// <summary>
            /// The exception is thrown inside Task.Run, so the returned task carries the fault and
            /// the call itself does not throw.
            /// </summary>
            public Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark) => Task.Run(() => throw new InvalidOperationException("The screen is locked"));
        }

        [Fact]
        public async Task MotionJpegWriter_AFrameOfAnotherSizeFailsAloneAndTheNextRecordingTakesItsOwnSize()
        {
            var writer = new MotionJpegWriter(new PathProvider());
            writer.StartWriting(new SimpleBufferStream<TimeBuffer>());
            using (var frame = new Bitmap(16, 16))
            using (var other = new Bitmap(20, 20))
            {
                // The first 16×16 frame fixes the size for this recording. The 20×20 frame is
                // rejected and not written, so the third frame brings the count to 2.
                await writer.AddFrameAsync(frame);
                await Assert.ThrowsAsync<ArgumentException>(() => writer.AddFrameAsync(other));
                await writer.AddFrameAsync(frame);
            }
            var first = await writer.FinishWriting(TimeSpan.FromSeconds(1), new List<IAudioBufferStream>());
            Assert.Equal(2, AviFrameCount(first.VideoPath));

            // Starting again on the same writer is expected to drop the earlier size: the 40×30
            // frame is accepted, and byte 64 of the new file holds 40.
            writer.StartWriting(new SimpleBufferStream<TimeBuffer>());
            using (var frame = new Bitmap(40, 30))
            {
                await writer.AddFrameAsync(frame);
            }
            var second = await writer.FinishWriting(TimeSpan.FromSeconds(1), new List<IAudioBufferStream>());
            Assert.Equal(40, BitConverter.ToInt32(File.ReadAllBytes(second.VideoPath), 64));
            File.Delete(first.VideoPath);
            File.Delete(second.VideoPath);
        }

        [Fact]
        public Task ScreenRecorder_WithALengthToKeepKeepsOnlyTheLastSeconds() => TestSynchronizationContext.Run(async () =>
        {
            // The third argument keeps only the last 0.5 s; TimeSpan.MaxValue as the limit keeps
            // the recording from ending by itself.
            var recorder = new ScreenRecorder(new TestScreenCapturer(), new MotionJpegWriter(new PathProvider()), TimeSpan.FromSeconds(0.5));
            recorder.StartRecording(Area, TimeSpan.MaxValue, new Dictionary<AudioSource, bool>());
            await Task.Delay(1500);
            var video = await recorder.FinishRecordingAsync();

            // After about 1.5 s of recording, the elapsed time is expected to be exactly the 0.5 s
            // kept, to three decimal places.
            Assert.Equal(0.5, video.ElapsedTime.TotalSeconds, 3);
            Assert.InRange(AviFrameCount(video.VideoPath), 2, 16);
            Assert.InRange(AviFrameRate(video.VideoPath), 4, 32);
            File.Delete(video.VideoPath);
        });

        [Fact]
        public async Task MotionJpegWriter_WritesSixChannelFloatAudioAsStereoWav()
        {
            // A six-channel 48 kHz float format; the writer is expected to produce stereo from it.
            var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 6);
            var audio = new RawAudioBufferStream(format, AudioSource.System);
            // 48000 × 6 / 10 = 28800 samples, which is 4800 six-channel frames, or 0.1 s at 48
            // kHz.
            var samples = new float[48000 * 6 / 10];
            for (var i = 0; i < samples.Length; i++)
            {
                // Only channel 0 carries 0.5 and the rest are silent, so the first stereo frame is
                // expected to read 0.5 on the left and 0 on the right.
                samples[i] = i % 6 == 0 ? 0.5f : 0f;
            }
            // Four bytes per float, so the 28800 samples become 115200 bytes.
            var bytes = new byte[samples.Length * 4];
            System.Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            audio.AddBuffer(new TimeBuffer(DateTimeOffset.Now, bytes));

            var writer = new MotionJpegWriter(new PathProvider());
            writer.StartWriting(new SimpleBufferStream<TimeBuffer>());
            using (var frame = new Bitmap(16, 16))
            {
                await writer.AddFrameAsync(frame);
            }
            var info = await writer.FinishWriting(TimeSpan.FromSeconds(0.1), new List<IAudioBufferStream> { audio });

            // Only a system audio stream was given, so no mic file is expected.
            Assert.Null(info.MicAudioPath);
            using (var reader = new WaveFileReader(info.SystemAudioPath))
            {
                Assert.Equal(2, reader.WaveFormat.Channels);
                Assert.Equal(48000, reader.WaveFormat.SampleRate);
                Assert.Equal(0.1, reader.TotalTime.TotalSeconds, 2);
                var left = reader.ReadNextSampleFrame();
                Assert.Equal(0.5f, left[0], 3);
                Assert.Equal(0f, left[1], 3);
            }
        }

        [Fact]
        public Task AutoRecordingSession_RecordsOnceAndUploadsTheLastSeconds() => TestSynchronizationContext.Run(async () =>
        {
            using (var server = new TestHttpServer(r => (200, "{\"url\": \"http://v.example/r1\", \"token\": \"tk\"}")))
            {
                var store = ServicesTests.NewSettingStore(server.BaseUrl);
                // The stored id is expected to appear in the upload body.
                store.Store("VelretraId", "dev-9");
                var session = NewSession(store);

                // RecordOnce returns a task that completes with the uploaded URL once
                // FinishRecording has been called and the upload is done.
                var recording = session.RecordOnce(Area, InstantReplayAvailability.FreeFeature);
                await Task.Delay(500);
                Assert.Equal(AutoRecordingSession.RecordingStatus.Recording, session.Status.Value);
                session.FinishRecording();
                var url = await recording;

                Assert.Equal("http://v.example/r1", url.URLForClipboard);
                var upload = server.Take();
                Assert.Equal("/upload", upload.PathAndQuery);
                // "RIFF" in the body shows that the recorded container file was sent.
                Assert.Contains("RIFF", upload.BodyText);
                Assert.Contains("Untitled - Notepad", upload.BodyText);
                Assert.Contains("dev-9", upload.BodyText);
                // After the upload the session is expected to be back in Recording, ready for the
                // next replay.
                Assert.Equal(AutoRecordingSession.RecordingStatus.Recording, session.Status.Value);
            }
        });

        [Fact]
        public Task AutoRecordingSession_CancelWhileUploadingThrowsTaskCanceledException() => TestSynchronizationContext.Run(async () =>
        {
            // Declared before the server so that its request handler can reach the session, which
            // is only created afterwards.
            AutoRecordingSession session = null;
            using (var server = new TestHttpServer(r =>
            {
                // The handler runs when the upload arrives, so the session must be uploading at
                // that moment. Cancelling then sleeping 2 s makes the response arrive only after
                // cancellation.
                Assert.Equal(AutoRecordingSession.RecordingStatus.EncodingAndUploading, session.Status.Value);
                session.CancelCurrentRecording();
                Thread.Sleep(2000);
                return (200, "{\"url\": \"http://v.example/r2\", \"token\": \"\"}");
            }))
            {
                session = NewSession(ServicesTests.NewSettingStore(server.BaseUrl));
                var recording = session.RecordOnce(Area, InstantReplayAvailability.FullFeature);
                await Task.Delay(300);
                session.FinishRecording();

                // The cancelled upload is expected to end the recording task with
                // TaskCanceledException and return the session to Recording.
                await Assert.ThrowsAsync<TaskCanceledException>(() => recording);
                Assert.Equal(AutoRecordingSession.RecordingStatus.Recording, session.Status.Value);
            }
        });

        internal static AutoRecordingSession NewSession(Base.Setting.Store.ISettingStore store)
        {
            // Builds a session on the fake capturer, fake encoders and fake metadata, with a
            // collector that keeps reported errors.
            return new AutoRecordingSession(new AutoRecorderFactory(new TestScreenCapturer(), new PathProvider()), store,
                new TestVideoEncoder(), new TestAudioEncoder(), new ApiClient(store), new TestMetadataService(), new ErrorTests.RecordingCollector(), false);
        }

        [Fact]
        public async Task InstantReplayAvailabilityChecker_GivesFullFeatureOnlyToPaidDevices()
        {
            // The server lambda captures this variable, so changing it changes the next response
            // without restarting the server.
            var longVideo = "true";
            using (var server = new TestHttpServer(r => (200, "{\"long_video\": " + longVideo + "}")))
            {
                var store = ServicesTests.NewSettingStore(server.BaseUrl);
                var checker = new InstantReplayAvailabilityChecker(new ApiClient(store), store);
                // No VelretraId is stored yet, so the result is the free feature even though the
                // server reports long_video true.
                Assert.Equal(InstantReplayAvailability.FreeFeature, await checker.CheckAvailability());

                store.Store("VelretraId", "dev-1");
                Assert.Equal(InstantReplayAvailability.FullFeature, await checker.CheckAvailability());
                longVideo = "false";
                // The same device with long_video false falls back to the free feature.
                Assert.Equal(InstantReplayAvailability.FreeFeature, await checker.CheckAvailability());
            }
        }

        [Fact]
        public async Task Mp3Encoder_WithoutLameThrowsRequiredFileNotFound()
        {
            // Expects RequiredFileNotFoundException naming lame.exe; the test never creates in.wav
            // or out.mp3.
            var e = await Assert.ThrowsAsync<RequiredFileNotFoundException>(() => new Mp3Encoder(new PathProvider()).Encode("in.wav", "out.mp3", 128, CancellationToken.None));
            Assert.Equal("lame.exe", Path.GetFileName(e.FilePath));
        }

        [Theory]
        [InlineData(3840, 1000, 1920, 500)]
        [InlineData(1000, 2000, 540, 1080)]
        [InlineData(801, 601, 801, 601)]
        public void VideoSizeCalculator_FitsTheVideoWithin1920x1080(int width, int height, int expectedWidth, int expectedHeight)
        {
            // Fits the video within 1920×1080 while keeping its aspect ratio. 3840×1000 halves to
            // 1920×500, and 1000×2000 scales by 1080/2000 = 0.54 to 540×1080. 801×601 already fits
            // and stays as it is.
            new VideoSizeCalculator().Calculate(width, height, 1920, 1080, out var outputWidth, out var outputHeight);
            Assert.Equal(expectedWidth, outputWidth);
            Assert.Equal(expectedHeight, outputHeight);
        }

        /// <summary>
        /// Wraps PathProvider and records every temporary path it hands out, so a test can check
        /// those files afterwards.
        /// </summary>
        internal class RecordingPathProvider : IPathProvider
        {
            public readonly List<string> Paths = new List<string>();
            private readonly PathProvider _pathProvider = new PathProvider();

            public string GetTempFilePath(string extension)
            {
                var path = _pathProvider.GetTempFilePath(extension);
                Paths.Add(path);
                return path;
            }

            public string GetAssemblyContainingDirectory() => _pathProvider.GetAssemblyContainingDirectory();
        }
    }
}
