/*
 * Starts the app in one of two modes, chosen by the arguments. Shared setup builds the settings,
 * the API client and error handling: unhandled dispatcher exceptions go to ErrorService, whose
 * OnNewError shows a dialog and resolves the error. With /replay, an AutoRecordingLauncher is
 * built from a view-model factory, and the WPF loop runs only if the launch succeeds. Otherwise
 * the area selection window opens, and selecting an area starts a CaptureSessionViewModel with a
 * RecorderControlWindow; the app shuts down when the session reaches Exit.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using Velretra.Base;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.Messaging;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Velretra.UI.Common;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.AutoRecording;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Init;
using Velretra.VelretraGIF.UI.Service;

namespace Velretra.VelretraGIF
{
    public static class Program
    {
        /// <summary>
        /// WPF needs the UI thread to be in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new Application();

            var settingStore = new SettingStore();
            var pathProvider = new PathProvider();
            var apiClient = new ApiClient(settingStore);
            var dialogService = new DialogService();
            var sentryDsn = settingStore.LoadSentryDsn();
            // A blank DSN setting turns off error collection by using NullErrorCollectService.
            IErrorCollectService errorCollectService = string.IsNullOrWhiteSpace(sentryDsn)
                ? new NullErrorCollectService()
                : (IErrorCollectService)new SentryErrorCollectService(sentryDsn, settingStore);
            var errorService = new ErrorService(errorCollectService);
            // The version shown in error dialogs is the assembly version, prefixed with
            // VelretraGIF/.
            var errorDisplayer = new ErrorDisplayer(dialogService, "VelretraGIF/" + typeof(Program).Assembly.GetName().Version);
            errorService.OnNewError += (s, e) =>
            {
                errorDisplayer.DisplayError(e.Exception, e.Message);
                // Each error is displayed and then resolved before the handler returns.
                errorService.ResolveCurrentError();
            };
            app.DispatcherUnhandledException += (s, e) =>
            {
                errorService.NewError(e.Exception);
                // Marking the exception handled keeps the application running after the error
                // dialog.
                e.Handled = true;
            };

            IMaxRecordingTimeService maxRecordingTimeService = new TeamsMaxRecordingTimeService(settingStore);
            // Started at launch, before any recording asks GetMaxRecordingTime for the limit.
            maxRecordingTimeService.StartFetchingContractInfoIfNeeded();
            Console.WriteLine($"Launch origin : {new AppLaunchOriginGuesser().Guess()}");

            var versionCheckHandler = new VersionCheckHandler(dialogService);
            var windowNavigator = new WindowNavigator();
            var versionChecker = new WindowsVersionChecker();
            // A factory, so each check gets a new encoder instance.
            Func<MediaFoundationCheckHandler> mfCheckHandlerFactory = () => new MediaFoundationCheckHandler(new MediaFoundationVideoEncoder(), windowNavigator, versionChecker);
            var audioEncoder = new Mp3Encoder(pathProvider);
            var shellService = new ShellService();

            // Matching is exact and case-sensitive, so /Replay would start GIF capture instead.
            if (args.Contains("/replay"))
            {
                var viewModelFactory = new AutoRecordingViewModelFactory(
                    new AutoRecorderFactory(new ScreenCapturer(), pathProvider),
                    settingStore,
                    () => new MediaFoundationVideoEncoder(),
                    audioEncoder,
                    apiClient,
                    new MetadataService(),
                    shellService,
                    () => new AutoRecordingShortcutKeyManager(new ShortcutKeyStore(settingStore), new ShortcutKeyManager()),
                    errorCollectService,
                    new WindowMessageServiceFactory(),
                    new SoundPlayService(),
                    new InstantReplayAvailabilityChecker(apiClient, settingStore),
                    errorDisplayer);
                // The launcher also gets a factory that maps a service name to a
                // WindowMessageClient.
                var launcher = new AutoRecordingLauncher(viewModelFactory, versionCheckHandler, mfCheckHandlerFactory, serviceName => new WindowMessageClient(serviceName));
                // /background is read only when /replay is present.
                var captureOptions = new InstantReplayCaptureOptions
                {
                    RunBackground = args.Contains("/background"),
                    IsTeams = BuildConf.IsTeams
                };
                // ウィンドウが閉じたら終わる
                return launcher.LaunchAutoRecording(captureOptions) ? app.Run() : 0;
            }

            // GIFキャプチャ: 領域を選択して録画し、セッションが終わったら終了する
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var areaSelectionWindow = new AreaSelectionWindow();
            areaSelectionWindow.AreaSelected += (s, e) =>
            {
                // Closing this window leaves none open, which is why shutdown is explicit; the app
                // then ends through Esc in the selection window or the session's Exit state.
                areaSelectionWindow.Close();
                // Each selection builds a new recorder, MJPEG writer, uploader and metadata
                // service for this session.
                var viewModel = new CaptureSessionViewModel(
                    new ScreenRecorder(new ScreenCapturer(), new MotionJpegWriter(pathProvider)),
                    maxRecordingTimeService,
                    new RecordedVideoUploader(new MediaFoundationVideoEncoder(), audioEncoder, apiClient, settingStore),
                    new MetadataService(),
                    shellService,
                    new KeyStateService(),
                    errorService);
                // Exit follows a finish, a cancel or a failed upload, and it ends the process.
                viewModel.State.Where(state => state is CaptureSessionState.Exit).Subscribe(_ => app.Shutdown());
                // The area is in physical pixels, paired with the device-to-DIP scale from the
                // selection.
                var window = new RecorderControlWindow
                {
                    DataContext = viewModel,
                    CaptureArea = new CaptureArea(e.LeftPhysical, e.TopPhysical, e.WidthPhysical, e.HeightPhysical, new Scale(e.ScaleX, e.ScaleY))
                };
                viewModel.StartRecording(window.CaptureArea);
                window.Show();
            };
            areaSelectionWindow.Show();
            // Shutdown() without arguments makes Run return 0.
            return app.Run();
        }
    }
}
