/*
 * Gates the auto-recording waiting window behind two environment checks and a running-instance
 * check, then shows it. LaunchAutoRecording first runs the Windows version check. It then runs a
 * Media Foundation check from a handler the factory builds on each call, and stops with false as
 * soon as either check reports Unsupported. If a message service under the app's service name
 * already answers, it asks that running window to go back to waiting and returns false instead of
 * opening a second one. Only when all three tests pass does it build the view model, show a new
 * window and return true.
 */
using System;
using System.Threading;
using System.Windows;
using Velretra.VelretraGIF.UI.Init;
using Velretra.Messaging;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    public class AutoRecordingLauncher
    {
        private readonly AutoRecordingViewModelFactory _viewModelFactory;
        private readonly VersionCheckHandler _versionCheckHandler;
        private readonly Func<MediaFoundationCheckHandler> _mfCheckHandlerFactory;
        /// <summary>
        /// Built once in the constructor for the app's own service name, so every launch probes the
        /// same endpoint.
        /// </summary>
        private readonly IWindowMessageClient _windowMessageClient;

        public AutoRecordingLauncher(
            AutoRecordingViewModelFactory viewModelFactory,
            VersionCheckHandler versionCheckHandler,
            Func<MediaFoundationCheckHandler> mfCheckHandlerFactory,
            Func<string, IWindowMessageClient> windowMessageClientFactory
            )
        {
            _viewModelFactory = viewModelFactory;
            _versionCheckHandler = versionCheckHandler;
            _mfCheckHandlerFactory = mfCheckHandlerFactory;
            _windowMessageClient = windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraGif);
        }

        /// <summary>
        /// Returns true only when a new window was shown. False means either an unsupported
        /// environment or that an existing window was told to restart waiting.
        /// </summary>
        public bool LaunchAutoRecording(InstantReplayCaptureOptions captureOptions)
        {
            // Windowsバージョンの確認
            if (_versionCheckHandler.CheckVersionAndAlertIfNeeded() == EnvironmentCheckResult.Unsupported)
            {
                return false;
            }

            // MFのチェック
            if (_mfCheckHandlerFactory().CheckAndAlertIfNeeded() == EnvironmentCheckResult.Unsupported)
            {
                return false;
            }

            // 前の録画の待ち受けウィンドウがまだ見えている場合は、もういちど待ち受け状態にもどす。
            // 「.NET Framework でのプロセス間通信」に以下のような記載があるのでその対策。
            // .NET Framework の Remoting 機能を使った場合、通信経路上のエラーは通信を行った側ではなく受信側で検出される点に注意が必要です。
            if (_windowMessageClient.DoesWindowMessageServiceExist())
            {
                Thread.Sleep(1000);
                _windowMessageClient.SendControlMessage(new ControlMessage(ControlMessageType.RestartWaitFinishRecording));
                // False tells the caller that no new window opened, even though the restart
                // message was sent.
                return false;
            }

            // Only the Teams flag from the options reaches the factory; RunBackground is used
            // below for activation.
            var viewModel = _viewModelFactory.Create(captureOptions.IsTeams);
            AutoRecordingWindow window = new AutoRecordingWindow();
            window.Closed += (object sender, EventArgs args) =>
            {
            };
            window.DataContext = viewModel;
            // バックグラウンド実行のときはwindowを前面に出さないようにする
            window.ShowActivated = !captureOptions.RunBackground;
            window.Show();
            return true;
        }
    }
}
