/*
 * Tests view models and startup environment checks using hand-written fakes: the version checker
 * returns whatever its fields hold, the navigator counts dialogs, and the failing encoder throws
 * from Initialize. The auto-recording test drives a real session against the local HTTP server and
 * polls the view model's status through each stage. The other tests check which Windows versions
 * pass, when the media feature dialog appears, which link each version gets, and that the sound
 * resources read as WAV files.
 */
using System;
using System.Threading.Tasks;
using NAudio.Wave;
using Velretra.Base.Utils;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.AutoRecording;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Init;
using Velretra.VelretraGIF.UI.Service;
using Xunit;

namespace Velretra.Tests
{
    public class UiTests
    {
        /// <summary>
        /// Each override returns its field, so a test sets only the flags it needs; unset flags are
        /// false and unset numbers are 0.
        /// </summary>
        internal class TestVersionChecker : WindowsVersionChecker
        {
            public bool Win10, Win81, Win8, Win7, NEdition;
            public int BuildNumber, ServicePack;
            public override bool IsWin10OrLater() => Win10;
            public override int GetBuildNumber() => BuildNumber;
            public override bool IsWin81() => Win81;
            public override bool IsWin8() => Win8;
            public override bool IsWin7() => Win7;
            public override int GetServicePackVersion() => ServicePack;
            public override bool IsNEdition() => NEdition;
        }

        internal class TestWindowNavigator : WindowNavigator
        {
            /// <summary>
            /// Counts calls so tests can assert how many times the dialog was opened.
            /// </summary>
            public int Shown;
            public override void ShowMediaFeaturePackInfoDialog() => Shown++;
        }

        /// <summary>
        /// Re-implementing IVideoEncoder explicitly replaces only Initialize for calls made through
        /// the interface; the other members still come from TestVideoEncoder.
        /// </summary>
        internal class FailingVideoEncoder : RecordingTests.TestVideoEncoder, IVideoEncoder
        {
            void IVideoEncoder.Initialize() => throw new InvalidOperationException("Media Foundation is missing");
        }

        [Fact]
        public Task AutoRecordingViewModel_StatusFollowsInitializationTheSessionAndStopping() => RecordingTests.TestSynchronizationContext.Run(async () =>
        {
            // Every request, including the upload, gets the same url with an empty token.
            using (var server = new TestHttpServer(r => (200, "{\"url\": \"http://v.example/vm\", \"token\": \"\"}")))
            {
                var store = ServicesTests.NewSettingStore(server.BaseUrl);
                var session = RecordingTests.NewSession(store);
                var viewModel = new AutoRecordingViewModel(session, null, store, new AutoRecordingShortcutKeyManager(new ShortcutKeyStore(store), null),
                    null, new SoundPlayService(), new InstantReplayAvailabilityChecker(new Data.Api.ApiClient(store), store), null, new ErrorTests.RecordingCollector());
                var status = viewModel.CurrentStatus;
                // ReactiveProperty raises its changes on the synchronization context: wait for each status
                async Task Expect(AutoRecordingViewModel.Status expected)
                {
                    // Polls up to 200 times at 20 ms intervals, about 4 seconds in all, and stops
                    // early once the status matches. On timeout the assert reports the last value
                    // seen.
                    for (var i = 0; i < 200 && status.Value != expected; i++)
                    {
                        await Task.Delay(20);
                    }
                    Assert.Equal(expected, status.Value);
                }
                await Expect(AutoRecordingViewModel.Status.Initializing);

                // Setting IsInitialized should move the status from Initializing to Recording.
                viewModel.IsInitialized.Value = true;
                await Expect(AutoRecordingViewModel.Status.Recording);

                // RecordOnce is started without being awaited so the test can finish it after 300
                // ms of capture. The status should read Uploading between FinishRecording and the
                // end of the upload, then return to Recording.
                var recording = session.RecordOnce(RecordingTests.Area, InstantReplayAvailability.FreeFeature);
                await Task.Delay(300);
                session.FinishRecording();
                await Expect(AutoRecordingViewModel.Status.Uploading);
                await recording;
                await Expect(AutoRecordingViewModel.Status.Recording);

                // Setting IsStopping should switch the status to Stopping.
                viewModel.IsStopping.Value = true;
                await Expect(AutoRecordingViewModel.Status.Stopping);
            }
        });

        [Fact]
        public void VersionCheckHandler_RejectsVersionsBeforeWindows7()
        {
            var dialog = new ErrorTests.RecordingDialogService();
            var handler = new VersionCheckHandler(dialog);
            // Versions 6.1 and 10.0 pass without any dialog; 6.0 is rejected with exactly one
            // message, and that message names Windows 7.
            Assert.Equal(EnvironmentCheckResult.Supported, handler.CheckVersionAndAlertIfNeeded(new Version(6, 1)));
            Assert.Equal(EnvironmentCheckResult.Supported, handler.CheckVersionAndAlertIfNeeded(new Version(10, 0)));
            Assert.Empty(dialog.Messages);
            Assert.Equal(EnvironmentCheckResult.Unsupported, handler.CheckVersionAndAlertIfNeeded(new Version(6, 0)));
            Assert.Contains("Windows 7", Assert.Single(dialog.Messages));
        }

        [Fact]
        public void MediaFoundationCheckHandler_ShowsTheDialogOnlyOnNEditions()
        {
            var navigator = new TestWindowNavigator();
            // On an N edition, the encoder failure becomes Unsupported and the dialog opens once.
            var nEdition = new MediaFoundationCheckHandler(new FailingVideoEncoder(), navigator, new TestVersionChecker { NEdition = true });
            Assert.Equal(EnvironmentCheckResult.Unsupported, nEdition.CheckAndAlertIfNeeded());
            Assert.Equal(1, navigator.Shown);

            // On other editions the same exception escapes uncaught, and a working encoder passes;
            // neither case opens the dialog, so Shown stays at 1.
            var otherEdition = new MediaFoundationCheckHandler(new FailingVideoEncoder(), navigator, new TestVersionChecker());
            Assert.Throws<InvalidOperationException>(() => otherEdition.CheckAndAlertIfNeeded());
            Assert.Equal(EnvironmentCheckResult.Supported, new MediaFoundationCheckHandler(new RecordingTests.TestVideoEncoder(), navigator, new TestVersionChecker()).CheckAndAlertIfNeeded());
            Assert.Equal(1, navigator.Shown);
        }

        [Fact]
        public void MediaFeaturePackInfoDialogViewModel_LinksThePackOfTheWindowsVersion()
        {
            // The link depends on the version. Windows 10 build 1607, build 1511 and any other
            // build each get a different id, as do 8.1 and Windows 7 SP1. Windows 7 without a
            // service pack has no known link, so the url is null and the unknown-url text is shown
            // instead.
            Assert.EndsWith("id=53356", new MediaFeaturePackInfoDialogViewModel(new TestVersionChecker { Win10 = true, BuildNumber = 1607 }).MediaFeaturePackUrl);
            Assert.EndsWith("id=49919", new MediaFeaturePackInfoDialogViewModel(new TestVersionChecker { Win10 = true, BuildNumber = 1511 }).MediaFeaturePackUrl);
            Assert.EndsWith("id=48231", new MediaFeaturePackInfoDialogViewModel(new TestVersionChecker { Win10 = true }).MediaFeaturePackUrl);
            Assert.EndsWith("id=40744", new MediaFeaturePackInfoDialogViewModel(new TestVersionChecker { Win81 = true }).MediaFeaturePackUrl);
            Assert.EndsWith("id=16546", new MediaFeaturePackInfoDialogViewModel(new TestVersionChecker { Win7 = true, ServicePack = 1 }).MediaFeaturePackUrl);
            var unknown = new MediaFeaturePackInfoDialogViewModel(new TestVersionChecker { Win7 = true });
            Assert.Null(unknown.MediaFeaturePackUrl);
            Assert.True(unknown.IsUnknownUrlTextVisible);
            Assert.False(unknown.IsKnownUrlTextVisible);
        }

        [Theory]
        [InlineData("stop")]
        [InlineData("upload")]
        [InlineData("pause")]
        public void Sounds_AreWavResourcesOfTheProgram(string name)
        {
            // Loads each sound by its manifest name from the assembly that holds SoundPlayService
            // and requires a positive duration when the stream is read as WAV.
            using (var stream = typeof(SoundPlayService).Assembly.GetManifestResourceStream($"Velretra.VelretraGIF.Resources.{name}.wav"))
            using (var reader = new WaveFileReader(stream))
            {
                Assert.True(reader.TotalTime > TimeSpan.Zero);
            }
        }
    }
}
