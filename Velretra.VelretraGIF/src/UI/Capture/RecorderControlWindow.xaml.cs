/*
 * Code-behind for a small floating window that controls a running capture session and positions
 * itself next to the capture area. On Windows 10 build 19041 and later it excludes itself from
 * screen capture through SetWindowDisplayAffinity. On older systems it is made transparent
 * instead, and it drops to half opacity when it has to sit inside the capture area. Its Loaded
 * handler sets the display affinity, turns the window into a tool window, reads DPI scale factors
 * and then calls MoveWindow, so CaptureArea has to be set before the window loads. MoveWindow
 * converts between WPF device-independent units and device pixels around
 * RecorderControlPositionCalculator. The button handlers forward to the CaptureSessionViewModel
 * held in DataContext.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// RecorderControlWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class RecorderControlWindow : Window
    {
        /// <summary>
        /// The cast throws InvalidCastException if DataContext holds another type. It yields null
        /// if no DataContext is set, in which case each button handler throws.
        /// </summary>
        public CaptureSessionViewModel ViewModel => (CaptureSessionViewModel)DataContext;
        /// <summary>
        /// Used in device pixels: MoveWindow hands it straight to the calculator, which compares
        /// against Screen working areas.
        /// </summary>
        public Model.Capture.CaptureArea CaptureArea { get; set; }

        /// <summary>
        /// Requires major version 10 with build 19041 or later, the build that the
        /// ExcludeFromCapture affinity needs. For example, 10.0.19045 passes and 10.0.18363 does
        /// not.
        /// </summary>
        private bool IsExcludeFromCaptureSupported
        {
            get
            {
                var os = Environment.OSVersion;
                var version = os.Version;
                return version.Major == 10 && (version.Build >= 19041);
            }
        }

        /// <summary>
        /// The scale factors start at 1, so the conversions pass values through unchanged if the
        /// DPI read below fails.
        /// </summary>
        private double _deviceToDipScaleX = 1;
        private double _deviceToDipScaleY = 1;
        private double _dipToDeviceScaleX = 1;
        private double _dipToDeviceScaleY = 1;

        public RecorderControlWindow()
        {
            // AllowsTransparency is set before InitializeComponent because WPF rejects changing it
            // once the window has been shown.
            if (!IsExcludeFromCaptureSupported)
            {
                // 録画から除外する機能がサポートされなければ透過して、非録画で十分にコントロールが見えるようにする。
                AllowsTransparency = true;
                Background = new SolidColorBrush(Colors.Transparent);
            }

            InitializeComponent();
        }

        private void RecorderControlWindow_OnLoaded(object sender, RoutedEventArgs e)
        {

            // EnsureHandle creates the native window handle if it does not exist yet, so the
            // native calls below have a valid target.
            IntPtr hWnd = new WindowInteropHelper(this).EnsureHandle();
            if (IsExcludeFromCaptureSupported)
            {
                NativeMethods.SetWindowDisplayAffinity(hWnd, NativeMethods.DisplayAffinity.ExcludeFromCapture);
            }

            var exStyle = NativeMethods.GetWindowLong(hWnd, NativeMethods.GWL_EX_STYLE);
            // Adds the tool-window bit and clears the app-window bit, keeping every other extended
            // style bit as read.
            NativeMethods.SetWindowLong(hWnd, NativeMethods.GWL_EX_STYLE, (exStyle | NativeMethods.WS_EX_TOOLWINDOW) & ~NativeMethods.WS_EX_APPWINDOW);
            // これをしないとALT-TABで表示される

            // DPIチェック
            try
            {
                // FromVisual returns null for a window without a presentation source. The
                // resulting NullReferenceException is swallowed, and the scales stay at 1.
                PresentationSource source = PresentationSource.FromVisual(this);
                // M11 and M22 hold the horizontal and vertical scale. At 150% scaling,
                // TransformToDevice gives 1.5 and TransformFromDevice gives about 0.667.
                _deviceToDipScaleX = source.CompositionTarget.TransformFromDevice.M11;
                _deviceToDipScaleY = source.CompositionTarget.TransformFromDevice.M22;
                _dipToDeviceScaleX = source.CompositionTarget.TransformToDevice.M11;
                _dipToDeviceScaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            catch (Exception)
            {
                // ignored
            }

            // Checked only after the native style changes, so those stay applied if this throws.
            if (CaptureArea == null)
            {
                throw new Exception("CaptureArea must be set");
            }

            MoveWindow(CaptureArea);
        }

        /// <summary>
        /// Places the window beside the capture area. At 150% scaling, a 300x60 DIP window becomes
        /// 450x90 device pixels with a 24 px margin. A result at device x 900 then sets Left to
        /// 600.
        /// </summary>
        private void MoveWindow(Model.Capture.CaptureArea area)
        {
            var areaRect = new System.Drawing.Rectangle(new Point(area.X, area.Y), new Size(area.Width, area.Height));
            var margin = DipToDeviceX(16);
            // ActualWidth and ActualHeight are only meaningful after layout, which has run by the
            // time Loaded fires.
            var size = new Size(DipToDeviceX(ActualWidth), DipToDeviceY(ActualHeight));

            var calculator = new RecorderControlPositionCalculator();
            var result = calculator.Calculate(areaRect, size, margin);
            var rect = result.Rect;
            Left = DeviceToDipX(rect.X);
            Top = DeviceToDipY(rect.Y);

            // Only the fallback placement over the capture area triggers this, and only when
            // capture exclusion is not available.
            if (!IsExcludeFromCaptureSupported && result.InsideDragRegion)
            {
                // やむを得ず録画領域内に重ねて表示する場合は、そのまま表示するとキャプチャに写ってしまうので
                // 半透明にして少しでも目立たないようにする
                Opacity = 0.5;
            }
        }

        private void RecorderControl_OnPause(object sender, RoutedEventArgs e)
        {
            ViewModel.PauseRecording();
        }

        private void RecorderControl_OnResume(object sender, RoutedEventArgs e)
        {
            ViewModel.ResumeRecording();
        }

        /// <summary>
        /// As an async void handler, an exception from FinishRecording is raised on the dispatcher
        /// rather than returned to the button.
        /// </summary>
        private async void RecorderControl_OnFinishRecording(object sender, RoutedEventArgs e)
        {
            await ViewModel.FinishRecording();
        }

        private async void RecorderControl_OnCancel(object sender, RoutedEventArgs e)
        {
            await ViewModel.CancelRecording();
        }

        private void RecorderControl_OnSystemSoundToggleClick(object sender, RoutedEventArgs e)
        {
            ViewModel.ToggleSystemSound();
        }

        private void RecorderControl_OnMicSoundToggleClick(object sender, RoutedEventArgs e)
        {
            ViewModel.ToggleMicSound();
        }

        private double DeviceToDipX(int devicePixelX)
        {
            return _deviceToDipScaleX * devicePixelX;
        }

        private double DeviceToDipY(int devicePixelY)
        {
            return _deviceToDipScaleY * devicePixelY;
        }

        /// <summary>
        /// The cast truncates toward zero: 301 DIPs at a scale of 1.25 gives 376.25, which becomes
        /// 376.
        /// </summary>
        private int DipToDeviceX(double dipX)
        {
            return (int)(_dipToDeviceScaleX * dipX);
        }

        private int DipToDeviceY(double dipY)
        {
            return (int)(_dipToDeviceScaleY * dipY);
        }

        private static class NativeMethods
        {
            internal const int GWL_EX_STYLE = -20;
            internal const int WS_EX_APPWINDOW = 0x00040000;
            internal const int WS_EX_TOOLWINDOW = 0x00000080;

            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            internal static extern bool SetWindowDisplayAffinity(IntPtr hWnd, DisplayAffinity affinity);
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            internal static extern Int32 GetWindowLong(IntPtr hWnd, Int32 nIndex);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

            /// <summary>
            /// Values passed to SetWindowDisplayAffinity; only ExcludeFromCapture is used here.
            /// </summary>
            internal enum DisplayAffinity : uint
            {
                /// <summary>
                /// ウィンドウの表示場所に制限を課しません。
                /// </summary>
                None = 0x00000000,
                /// <summary>
                /// ウィンドウの内容はモニターにのみ表示されます。
                /// </summary>
                Monitor = 0x00000001,
                /// <summary>
                /// ターゲット ウィンドウをキャプチャから除外します。
                /// これは、Windows 10 バージョン 2004 (ビルド 19041) 以降でのみサポートされています。
                /// </summary>
                ExcludeFromCapture = 0x00000011
            }
        }
    }

}
