/*
 * Lets the user drag a rectangle over a dimmed overlay that spans the whole virtual screen. Mouse
 * down records the start point and captures the mouse, mouse move redraws the red selection
 * rectangle, and mouse up converts the rectangle from DIPs to physical pixels and raises the
 * routed AreaSelected event. Esc shuts down the whole application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// すべての画面を覆い、ドラッグされた領域を AreaSelected で知らせる。Esc で終了する
    /// </summary>
    public class AreaSelectionWindow : Window
    {
        /// <summary>
        /// A bubbling routed event; the CLR event below adds and removes its handlers.
        /// </summary>
        public static readonly RoutedEvent AreaSelectedEvent = EventManager.RegisterRoutedEvent(
            "AreaSelected", RoutingStrategy.Bubble, typeof(EventHandler<AreaSelectedRoutedEventArgs>), typeof(AreaSelectionWindow));

        public event EventHandler<AreaSelectedRoutedEventArgs> AreaSelected
        {
            add => AddHandler(AreaSelectedEvent, value);
            remove => RemoveHandler(AreaSelectedEvent, value);
        }

        private readonly Canvas _canvas = new Canvas();
        private readonly Rectangle _selection = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 1, Fill = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF)) };
        /// <summary>
        /// Drag start in canvas coordinates; it is null while no drag is in progress, and then move
        /// and button-up events are ignored.
        /// </summary>
        private Point? _start;

        public AreaSelectionWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0));
            // Covers all monitors; VirtualScreenLeft is negative when a monitor sits to the left
            // of the primary one.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            _canvas.Children.Add(_selection);
            Content = _canvas;

            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Application.Current.Shutdown();
                }
            };
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _start = e.GetPosition(_canvas);
            // Capturing the mouse keeps move and button-up events coming even if the pointer
            // leaves the window.
            CaptureMouse();
            UpdateSelection(_start.Value);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_start.HasValue)
            {
                UpdateSelection(e.GetPosition(_canvas));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_start.HasValue)
            {
                return;
            }
            ReleaseMouseCapture();
            // A Rect built from two points has a positive width and height whichever way the drag
            // went.
            var rect = new Rect(_start.Value, e.GetPosition(_canvas));
            _start = null;
            // A click without a drag gives zero size and raises nothing; the drag state is already
            // cleared.
            if (rect.Width < 1 || rect.Height < 1)
            {
                return;
            }

            // DIP から物理ピクセルへ
            var source = PresentationSource.FromVisual(this);
            // TransformFromDevice maps pixels to DIPs, so at 125% scaling M11 is 0.8, and dividing
            // by it turns DIPs into pixels.
            var scaleX = source.CompositionTarget.TransformFromDevice.M11;
            var scaleY = source.CompositionTarget.TransformFromDevice.M22;
            // The window position is added to get virtual-screen coordinates: a Left of -1920 plus
            // 100 DIP, divided by 0.8, gives -2275.
            var left = (int)Math.Round((Left + rect.Left) / scaleX);
            var top = (int)Math.Round((Top + rect.Top) / scaleY);
            // Rounded to pixels, then down to an even number: 100 DIP at 0.8 gives 125, then 124.
            var width = (int)Math.Round(rect.Width / scaleX) / 2 * 2;
            var height = (int)Math.Round(rect.Height / scaleY) / 2 * 2;
            // The event carries the device-to-DIP factors, such as 0.8, not the scaling
            // percentage.
            RaiseEvent(new AreaSelectedRoutedEventArgs(AreaSelectedEvent, left, top, width, height, scaleX, scaleY));
        }

        private void UpdateSelection(Point current)
        {
            // Needs _start to be set; it is called only on mouse down and on mouse move during a
            // drag.
            var rect = new Rect(_start.Value, current);
            Canvas.SetLeft(_selection, rect.Left);
            Canvas.SetTop(_selection, rect.Top);
            _selection.Width = rect.Width;
            _selection.Height = rect.Height;
        }
    }
}
