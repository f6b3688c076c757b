/*
 * Shows a borderless, always-on-top message in the bottom-right corner of the work area and closes
 * it after the given duration. GameNotificationOptions carries the text, the duration and a flag
 * that switches the background tint.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    public class GameNotificationOptions
    {
        public string Message { get; set; }
        public TimeSpan DisplayDuration { get; set; }
        public bool IsTeams { get; set; }
    }

    /// <summary>
    /// 画面の右下に、指定した時間だけメッセージを出す最前面のウィンドウ
    /// </summary>
    public class GameNotificationWindow : Window
    {
        private const int Margin16 = 16;

        public GameNotificationWindow(GameNotificationOptions options)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;
            // The window is not activated when shown, so the foreground app keeps focus.
            ShowActivated = false;
            ShowInTaskbar = false;
            // Both backgrounds are about 88% opaque (alpha 0xE0 of 0xFF).
            Background = new SolidColorBrush(options.IsTeams ? Color.FromArgb(0xE0, 0x46, 0x47, 0x75) : Color.FromArgb(0xE0, 0x20, 0x20, 0x20));
            Content = new TextBlock
            {
                Text = options.Message,
                Foreground = Brushes.White,
                FontSize = 14,
                Margin = new Thickness(Margin16, 10, Margin16, 10)
            };

            var timer = new DispatcherTimer { Interval = options.DisplayDuration };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Close();
            };
            // Positioning waits for Loaded because ActualWidth and ActualHeight are known only
            // after the SizeToContent layout. The timer also starts here, so the duration counts
            // from when the window appears.
            Loaded += (s, e) =>
            {
                Left = SystemParameters.WorkArea.Right - ActualWidth - Margin16;
                Top = SystemParameters.WorkArea.Bottom - ActualHeight - Margin16;
                timer.Start();
            };
        }
    }
}
