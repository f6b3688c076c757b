/*
 * Code-behind for a clickable icon that animates a microphone or speaker level. Two dependency
 * properties, SoundLevel and IsMicIcon, feed it. A change to either calls Update, which hands the
 * matching icon list, the disabled icon and the current level to the control's own view model. The
 * view model then runs the animation. The inner button's click is re-raised as this control's
 * Click event.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// SoundAnimatedIconControl.xaml の相互作用ロジック
    /// </summary>
    public partial class SoundAnimatedIconControl
    {
        /// <summary>
        /// Frames are indexed 0 to 3, and the view model steps through them by index, so their
        /// order matters.
        /// </summary>
        private static readonly List<string> MicEnabledIcons = new List<string>
        {
            "/Resources/mic-0.svg",
            "/Resources/mic-1.svg",
            "/Resources/mic-2.svg",
            "/Resources/mic-3.svg"
        };
        private static readonly string MicDisabledIcon = "/Resources/mic-disabled.svg";
        private static readonly List<string> SpeakerEnabledIcons = new List<string>
        {
            "/Resources/sound-0.svg",
            "/Resources/sound-1.svg",
            "/Resources/sound-2.svg",
            "/Resources/sound-3.svg"
        };
        private static readonly string SpeakerDisabledIcon = "/Resources/sound-disabled.svg";
        /// <summary>
        /// Defaults to Disabled, so a control with no value set shows the disabled icon.
        /// </summary>
        public static readonly DependencyProperty SoundLevelProperty = DependencyProperty.Register(nameof(SoundLevel), typeof(Model.Capture.SoundLevel), typeof(SoundAnimatedIconControl), new PropertyMetadata(Model.Capture.SoundLevel.Disabled, OnSoundLevelChanged));
        public static readonly DependencyProperty IsMicIconProperty = DependencyProperty.Register(nameof(IsMicIcon), typeof(bool), typeof(SoundAnimatedIconControl), new PropertyMetadata(false, OnIsMicIconChanged));

        public event RoutedEventHandler Click;

        public Model.Capture.SoundLevel SoundLevel
        {
            get => (Model.Capture.SoundLevel)GetValue(SoundLevelProperty);
            set => SetValue(SoundLevelProperty, value);
        }

        private static void OnSoundLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SoundAnimatedIconControl)d).Update();
        }

        public bool IsMicIcon
        {
            get => (bool)GetValue(IsMicIconProperty);
            set => SetValue(IsMicIconProperty, value);
        }

        private static void OnIsMicIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SoundAnimatedIconControl)d).Update();
        }

        /// <summary>
        /// Owned by this control and created with it; Update is the only caller here.
        /// </summary>
        public SoundAnimatedIconControlViewModel ViewModel { get; } = new SoundAnimatedIconControlViewModel();

        public SoundAnimatedIconControl()
        {
            InitializeComponent();
            // Called explicitly because property-changed callbacks do not fire for default values.
            // Without this call, no icon would be set until a property changes.
            Update();
        }

        private void Update()
        {
            if (IsMicIcon)
            {
                ViewModel.Update(MicEnabledIcons, MicDisabledIcon, SoundLevel);
            }
            else
            {
                ViewModel.Update(SpeakerEnabledIcons, SpeakerDisabledIcon, SoundLevel);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Re-raised with this control as sender, so handlers see the control rather than the
            // inner button.
            Click?.Invoke(this, e);
        }
    }
}
