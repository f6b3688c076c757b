// Stand-in for the MetroRadiance library, written here from its caller (AutoRecordingWindow) as plain WPF:
// MetroWindow with the IsCaptionBar attached property, CaptionButton and SystemButtons, under the XML namespace that the XAML uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemes.grabacr.net/winfx/2014/controls", "MetroRadiance.Controls")]

namespace MetroRadiance.Controls
{
    /// <summary>
    /// A borderless window; an element marked with IsCaptionBar drags it. Its border takes the "WindowActiveBrush" resource.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty IsCaptionBarProperty = DependencyProperty.RegisterAttached(
            "IsCaptionBar", typeof(bool), typeof(MetroWindow), new PropertyMetadata(false, OnIsCaptionBarChanged));

        public static bool GetIsCaptionBar(DependencyObject element) => (bool)element.GetValue(IsCaptionBarProperty);

        public static void SetIsCaptionBar(DependencyObject element, bool value) => element.SetValue(IsCaptionBarProperty, value);

        public MetroWindow()
        {
            WindowStyle = WindowStyle.None;
            BorderThickness = new Thickness(1);
            SetResourceReference(BorderBrushProperty, "WindowActiveBrush");
        }

        private static void OnIsCaptionBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element && (bool)e.NewValue)
            {
                element.MouseLeftButtonDown += (s, args) => GetWindow(element)?.DragMove();
            }
        }
    }

    public class CaptionButton : Button
    {
        public CaptionButton()
        {
            Padding = new Thickness(8, 2, 8, 2);
            Background = null;
            BorderThickness = new Thickness(0);
            Focusable = false;
        }
    }

    /// <summary>
    /// Minimize and close buttons of the window that holds it.
    /// </summary>
    public class SystemButtons : StackPanel
    {
        public SystemButtons()
        {
            Orientation = Orientation.Horizontal;
            var minimize = new CaptionButton { Content = "\u2013" };
            minimize.Click += (s, e) => Window.GetWindow(this).WindowState = WindowState.Minimized;
            var close = new CaptionButton { Content = "\u2715" };
            close.Click += (s, e) => Window.GetWindow(this).Close();
            Children.Add(minimize);
            Children.Add(close);
        }
    }
}
