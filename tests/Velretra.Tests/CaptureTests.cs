/*
 * Tests for the capture session view model and two capture UI helpers. The session tests build a
 * CaptureSessionViewModel from a real ScreenRecorder and uploader, with fakes for the shell, key
 * state, time limit, encoders and metadata. They record every CaptureSessionState the view model
 * publishes and send uploads to a local TestHttpServer. Their bodies run on
 * RecordingTests.TestSynchronizationContext, so continuations stay on one thread. The layout and
 * icon tests call their classes directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Service;
using Xunit;

namespace Velretra.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Records the opened URLs and the last clipboard text instead of touching the real shell.
        /// </summary>
        internal class TestShellService : IShellService
        {
            public readonly List<string> Opened = new List<string>();
            public string Clipboard;
            public void OpenUrlInBrowser(string url, bool ignoreError) => Opened.Add(url);
            public Task SetClipboardText(string text) { Clipboard = text; return Task.FromResult(0); }
            public void LaunchGyStationSetting() { }
        }

        internal class TestKeyStateService : KeyStateService
        {
            public bool ControlPressed;
            /// <summary>
            /// Reports a key as pressed only for key code 17, and only while ControlPressed is set;
            /// every other key reads as up.
            /// </summary>
            public override bool IsKeyPressed(int keyCode) => keyCode == 17 && ControlPressed;
        }

        /// <summary>
        /// Returns a fixed recording limit; the contract fetch completes at once.
        /// </summary>
        internal class TestMaxRecordingTimeService : IMaxRecordingTimeService
        {
            public TimeSpan MaxRecordingTime;
            public Task StartFetchingContractInfoIfNeeded() => Task.FromResult(0);
            public TimeSpan GetMaxRecordingTime() => MaxRecordingTime;
        }

        private readonly TestShellService _shell = new TestShellService();
        private readonly TestKeyStateService _keyState = new TestKeyStateService();
        /// <summary>
        /// Every state published, in order; entries are appended under a lock.
        /// </summary>
        private readonly List<CaptureSessionState> _states = new List<CaptureSessionState>();

        private CaptureSessionViewModel NewViewModel(string apiBaseUrl, TimeSpan maxRecordingTime)
        {
            var store = ServicesTests.NewSettingStore(apiBaseUrl);
            var viewModel = new CaptureSessionViewModel(
                new ScreenRecorder(new RecordingTests.TestScreenCapturer(), new MotionJpegWriter(new PathProvider())),
                new TestMaxRecordingTimeService { MaxRecordingTime = maxRecordingTime },
                new RecordedVideoUploader(new RecordingTests.TestVideoEncoder(), new RecordingTests.TestAudioEncoder(), new ApiClient(store), store),
                new RecordingTests.TestMetadataService(), _shell, _keyState, new ErrorService(new ErrorTests.RecordingCollector()));
            // ReactiveProperty passes its current value when subscribed, so the first entry is the
            // state the view model starts in.
            viewModel.State.Subscribe(state => { lock (_states) _states.Add(state); });
            return viewModel;
        }

        private async Task WaitForExit()
        {
            // Polls every 50 ms, up to 200 times (about 10 s), until the last recorded state is
            // Exit.
            for (var i = 0; i < 200 && !(_states.LastOrDefault() is CaptureSessionState.Exit); i++)
            {
                await Task.Delay(50);
            }
            Assert.IsType<CaptureSessionState.Exit>(_states.Last());
        }

        /// <summary>The states seen, in order; ReactiveProperty may raise only the latest of the states set in a row.</summary>
        private void AssertStates(string[] all, params string[] required)
        {
            // Duplicates are dropped, and the states seen must keep the order given in all,
            // skipping states that never showed. For example, seeing Recording then Exit matches
            // all filtered down to those two. Every state in required must appear.
            var seen = _states.Select(s => s.GetType().Name).Distinct().ToArray();
            Assert.Equal(all.Where(seen.Contains), seen);
            Assert.Empty(required.Except(seen));
        }

        [Fact]
        public Task CaptureSession_RecordsPausesResumesAndUploads() => RecordingTests.TestSynchronizationContext.Run(async () =>
        {
            using (var server = new TestHttpServer(r => (200, "{\"url\": \"http://v.example/gif\", \"token\": \"tk\"}")))
            {
                var viewModel = NewViewModel(server.BaseUrl, TimeSpan.FromMinutes(1));
                viewModel.StartRecording(RecordingTests.Area);
                // Gives the recorder time to capture frames before pausing.
                await Task.Delay(300);
                await viewModel.PauseRecording();
                Assert.Equal(RecordingState.Paused, viewModel.RecordingState.Value);
                viewModel.ResumeRecording();
                await Task.Delay(300);
                await viewModel.FinishRecording();

                Assert.Equal("/upload", server.Take().PathAndQuery);
                // The intermediate states may be skipped, so only Recording, WatingForFinish and
                // Exit are required.
                AssertStates(new[] { "WatingForAreaSelect", "Recording", "RecordingPausing", "RecordingPaused", "RecordingFinalizing", "Encoding", "Uploading", "WatingForFinish", "Exit" }, "Recording", "WatingForFinish", "Exit");
                var finish = _states.OfType<CaptureSessionState.WatingForFinish>().Single();
                Assert.Equal("http://v.example/gif", finish.ImageUrl.URLForClipboard);
                Assert.True(finish.OpenBrowser);
                // With Ctrl up, the browser gets the URL with the token, while the clipboard gets
                // the URL without it.
                Assert.Equal(new[] { "http://v.example/gif?token=tk" }, _shell.Opened);
                Assert.Equal("http://v.example/gif", _shell.Clipboard);
                Assert.True(viewModel.ElapsedTime.Value > TimeSpan.Zero);
            }
        });

        [Fact]
        public Task CaptureSession_CancelEndsWithoutUpload() => RecordingTests.TestSynchronizationContext.Run(async () =>
        {
            using (var server = new TestHttpServer(r => (200, "{}")))
            {
                var viewModel = NewViewModel(server.BaseUrl, TimeSpan.FromMinutes(1));
                viewModel.StartRecording(RecordingTests.Area);
                await Task.Delay(200);
                // Cancelling is expected to send no request and copy nothing to the clipboard.
                await viewModel.CancelRecording();

                AssertStates(new[] { "WatingForAreaSelect", "Recording", "RecordingCancelling", "Exit" }, "Recording", "Exit");
                Assert.Empty(server.Requests);
                Assert.Null(_shell.Clipboard);
            }
        });

        [Fact]
        public Task CaptureSession_FinishesWhenTheMaxRecordingTimeIsExceededAndSkipsTheBrowserWithCtrl() => RecordingTests.TestSynchronizationContext.Run(async () =>
        {
            using (var server = new TestHttpServer(r => (200, "{\"url\": \"http://v.example/max\", \"token\": \"\"}")))
            {
                // Holding Ctrl during the session is expected to turn off opening the browser.
                _keyState.ControlPressed = true;
                // The 0.4 s limit ends the recording by itself; WaitForExit then waits through
                // finishing and upload.
                var viewModel = NewViewModel(server.BaseUrl, TimeSpan.FromSeconds(0.4));
                viewModel.StartRecording(RecordingTests.Area);
                await WaitForExit();

                var finish = _states.OfType<CaptureSessionState.WatingForFinish>().Single();
                Assert.False(finish.OpenBrowser);
                Assert.Empty(_shell.Opened);
                // With an empty token, the clipboard gets the bare URL.
                Assert.Equal("http://v.example/max", _shell.Clipboard);
            }
        });

        [Fact]
        public void RecorderControlPositionCalculator_PlacesTheControlBelowAboveOrInside()
        {
            // Uses the real primary screen's working area, so every expected position is relative
            // to this machine's display.
            var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            var calculator = new RecorderControlPositionCalculator();
            var size = new Size(100, 30);

            // The selection is 200×100 at offset (100,100), the control is 100×30 and the gap is
            // 10. So x = 100 + (200 − 100) / 2 = 150 and y = 100 + 100 + 10 = 210.
            var below = calculator.Calculate(new Rectangle(workingArea.X + 100, workingArea.Y + 100, 200, 100), size, 10);
            Assert.Equal(new Rectangle(workingArea.X + 150, workingArea.Y + 210, 100, 30), below.Rect);
            Assert.False(below.InsideDragRegion);

            // A selection touching the bottom leaves no room below, so the control goes above it:
            // y = (Bottom − 100) − 10 − 30 = Bottom − 140.
            var above = calculator.Calculate(new Rectangle(workingArea.X + 100, workingArea.Bottom - 100, 200, 100), size, 10);
            Assert.Equal(new Rectangle(workingArea.X + 150, workingArea.Bottom - 140, 100, 30), above.Rect);

            // A selection covering the whole working area leaves no room outside it, so the
            // control is expected to be placed inside, with InsideDragRegion set.
            var inside = calculator.Calculate(workingArea, size, 10);
            Assert.True(inside.InsideDragRegion);
            Assert.True(workingArea.Contains(inside.Rect));
        }

        [Fact]
        public void SoundAnimatedIconControlViewModel_ShowsTheErrorMarkOnlyWhenUnavailable()
        {
            var enabled = new List<string> { "0.svg", "1.svg", "2.svg", "3.svg" };
            var viewModel = new SoundAnimatedIconControlViewModel();

            // Disabled shows the disabled icon with no error mark, and Unavailable shows the same
            // icon with the mark. High switches straight to the first enabled icon.
            viewModel.Update(enabled, "disabled.svg", SoundLevel.Disabled);
            Assert.Equal("disabled.svg", viewModel.CurrentIconPath.Value);
            Assert.False(viewModel.IsErrorVisible.Value);

            viewModel.Update(enabled, "disabled.svg", SoundLevel.Unavailable);
            Assert.Equal("disabled.svg", viewModel.CurrentIconPath.Value);
            Assert.True(viewModel.IsErrorVisible.Value);

            viewModel.Update(enabled, "disabled.svg", SoundLevel.High);
            Assert.Equal("0.svg", viewModel.CurrentIconPath.Value);
            Assert.False(viewModel.IsErrorVisible.Value);
            viewModel.Dispose();
        }
    }
}
