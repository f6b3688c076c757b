/*
 * Implements the instant-replay recording window and its view-model callback. On load, the window
 * wires the view model's status stream, upload events and callback before awaiting its
 * initialization. Two blinkers flash the recording and uploading circles, and toast windows
 * announce the finish shortcut and upload progress. Closing runs in two passes so the view model
 * can stop before the window goes away. Closed then disposes the subscriptions and stops the
 * timers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Velretra.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.AutoRecording.Icon;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.UI.Common;
using MetroRadiance.Controls;
using Reactive.Bindings.Extensions;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    /// <summary>
    /// AutoRecordingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AutoRecordingWindow : MetroWindow, AutoRecordingViewModel.ICallback
    {
        private readonly IRecordingIconSource _iconSource;

        /// <summary>
        /// Accent brush for every status other than Uploading, which switches to the blue brush
        /// below.
        /// </summary>
        private static readonly SolidColorBrush ColorBrushRecording =
            new SolidColorBrush(Color.FromArgb(0xff, 0xD3, 0x3A, 0x13));

        private static readonly SolidColorBrush ColorBrushUploading =
            new SolidColorBrush(Color.FromArgb(0xff, 0x3D, 0x87, 0xF4));

        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly ViewBlinker _recordingBlinker;
        private readonly ViewBlinker _uploadingBlinker;

        public AutoRecordingWindow()
        {
            InitializeComponent();

            // Both circles toggle every 800 ms. Hidden rather than Collapsed keeps their layout
            // space, so the window does not shift while blinking.
            _recordingBlinker = new ViewBlinker(TimeSpan.FromMilliseconds(800), isVisible =>
                RecordingCircle.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden);
            _uploadingBlinker = new ViewBlinker(TimeSpan.FromMilliseconds(800), isVisible =>
                UploadingCircle.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden);

            // A false IsTeams gives the standard icon set, and any other value gives the Teams
            // set.
            _iconSource = BuildConf.IsTeams switch
            {
                false => new StandardRecordingIconSource(),
                _ => new TeamsRecordingIconSource(),
            };
        }

        /// <summary>
        /// This is null until DataContext holds an AutoRecordingViewModel. The handlers below use !
        /// and so assume it is already set.
        /// </summary>
        private AutoRecordingViewModel? ViewModel => DataContext as AutoRecordingViewModel;

        /// <summary>
        /// Returns the primary screen bounds in device pixels, together with the DPI factors from
        /// TransformFromDevice. At 150% scaling, M11 and M22 are about 0.667. If the window has no
        /// presentation source yet, the exception is swallowed and both scales stay 1.0.
        /// </summary>
        public CaptureArea GetMainDisplayArea()
        {
            double widthScale = 1.0;
            double heightScale = 1.0;

            try
            {
                var source = PresentationSource.FromVisual(this);
                widthScale = source.CompositionTarget.TransformFromDevice.M11;
                heightScale = source.CompositionTarget.TransformFromDevice.M22;
            }
            catch (Exception)
            {
            }

            var bounds = Screen.PrimaryScreen.Bounds;
            return new CaptureArea(bounds.X, bounds.Y, bounds.Width, bounds.Height, new Scale(widthScale, heightScale));
        }

        /// <summary>
        /// Only activates the window to bring it forward; Topmost is not set.
        /// </summary>
        public void MakeTopMost()
        {
            Activate();
        }

        public void CloseWindow()
        {
            Close();
        }

        private async void AutoRecordingWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // A window opened without activation is running in the background, so a 3-second toast
            // tells the user the finish shortcut. It is skipped when that shortcut is disabled,
            // and the default shortcut is used when none is saved.
            if (!ShowActivated)
            {
                var shortcut = new ShortcutKeyStore().LoadFinishAutoRecordingShortcutKey()
                               ?? DefaultShortcutKeys.DoneAutoRecording;
                if (!shortcut.IsDisabled)
                {
                    var shortcutText = string.Format(Multilingual.Search(Multilingual.Key.ReplayCaptureWithMessage),
                        shortcut.ToString());
                    DisplayNotification(shortcutText, TimeSpan.FromSeconds(3));
                }
            }

            var viewModel = ViewModel!;
            // The callback, brushes and event handlers are all attached before Initialize, so
            // anything raised during initialization already reaches this window.
            viewModel.Callback = this;

            TitleIcon.Source = _iconSource.ImageOn;
            _recordingBlinker.Start();
            _uploadingBlinker.Start();

            viewModel.CurrentStatus
                .Subscribe(x =>
                {
                    var brush = x == AutoRecordingViewModel.Status.Uploading
                        ? ColorBrushUploading
                        : ColorBrushRecording;
                    // Setting both the active and inactive brushes keeps the window colour the
                    // same whether or not it has focus.
                    Resources["WindowActiveBrush"] = brush;
                    Resources["WindowInactiveBrush"] = brush;
                })
                .AddTo(_disposables);

            viewModel.NotifyUploadStartIfNotActive += (o, args) =>
            {
                var message = Multilingual.Search(Multilingual.Key.ReplayUploading);
                DisplayNotification(message, TimeSpan.FromSeconds(1));
            };

            viewModel.NotifyUploadCompleteIfNotActive += (o, args) =>
            {
                var message = Multilingual.Search(Multilingual.Key.ReplayUploaded);
                DisplayNotification(message, TimeSpan.FromSeconds(1));
            };

            await viewModel.Initialize();
        }

        private async void AutoRecordingWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The first close is cancelled: it marks the view model as stopping, disposes it and
            // waits 750 ms before calling Close again. On that second pass IsStopping is true, so
            // the close goes ahead.
            if (!ViewModel!.IsStopping.Value)
            {
                e.Cancel = true;
                ViewModel!.IsStopping.Value = true;
                ViewModel!.Dispose();
                await Task.Delay(750);
                Close();
            }
        }

        private void AutoRecordingWindow_OnClosed(object sender, EventArgs e)
        {
            // Disposing the subscriptions and stopping the timers keeps ticks and status updates
            // from touching the closed window.
            _disposables.Dispose();
            _recordingBlinker.Stop();
            _uploadingBlinker.Stop();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel!.CancelUploading();
        }

        private void DoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel!.FinishRecording();
        }

        private void SettingButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel!.OnSettingIconClick();
        }


        private void DisplayNotification(string message, TimeSpan duration)
        {
            // Each call opens a separate notification window, which receives the display duration
            // in its options.
            var window = new GameNotificationWindow(new()
            {
                Message = message,
                DisplayDuration = duration,
                IsTeams = BuildConf.IsTeams,
            });
            window.Show();
        }


        private void SystemSoundIcon_Click(object sender, RoutedEventArgs e)
        {
            ViewModel!.ToggleSystemSound();
        }

        private void MicSoundIcon_Click(object sender, RoutedEventArgs e)
        {
            ViewModel!.ToggleMicSound();
        }
    }

    public class InstantReplayCaptureOptions
    {
        public bool RunBackground { get; set; }

        public bool IsTeams { get; set; }
    }

    /// <summary>
    /// The DispatcherTimer ticks on the UI thread, so the handler can change element visibility
    /// directly. The state starts visible, so with 800 ms the first tick hides the element at 800
    /// ms and the next shows it at 1600 ms.
    /// </summary>
    internal class ViewBlinker
    {
        private readonly DispatcherTimer _timer;

        public ViewBlinker(TimeSpan interval, Action<bool> visibilityHandler)
        {
            _timer = new DispatcherTimer { Interval = interval };
            var isVisible = true;
            _timer.Tick += (_, __) =>
            {
                isVisible = !isVisible;
                visibilityHandler(isVisible);
            };
        }

        public void Start()
        {
            _timer.Start();
        }

        /// <summary>
        /// The visibility state is not reset here, so stopping between ticks can leave the element
        /// hidden.
        /// </summary>
        public void Stop()
        {
            _timer.Stop();
        }
    }
}
