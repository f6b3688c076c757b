/*
 * Code-behind for the recording toolbar. The State attached property decides whether the pause or
 * the resume button is shown, and it disables the whole control while cancelling. Each button
 * click is re-raised as one of six bubbling routed events, so a parent window can handle pause,
 * resume, finish, cancel and the two sound toggles without reaching into the control.
 */
using System.Windows;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// RecorderControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RecorderControl
    {
        /// <summary>
        /// Recording phases as the toolbar shows them; only Paused and Cancelling change how it
        /// looks.
        /// </summary>
        public enum State
        {
            Recording,
            Pausing,
            Paused,
            Cancelling
        }

        // 入れ子の State 型と同じ名前の CLR プロパティは持てないので、静的なアクセサで公開する
        public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached("State", typeof(State), typeof(RecorderControl), new PropertyMetadata(State.Recording, OnStateChanged));

        /// <summary>
        /// Typed getter and setter, used in place of a CLR property.
        /// </summary>
        public static State GetState(DependencyObject element) => (State)element.GetValue(StateProperty);

        public static void SetState(DependencyObject element, State value) => element.SetValue(StateProperty, value);

        /// <summary>
        /// Each event is registered under the name of its CLR event wrapper, so XAML handler
        /// attributes can refer to it by that name.
        /// </summary>
        public static readonly RoutedEvent PauseEvent = RegisterEvent(nameof(Pause));
        public static readonly RoutedEvent ResumeEvent = RegisterEvent(nameof(Resume));
        public static readonly RoutedEvent FinishRecordingEvent = RegisterEvent(nameof(FinishRecording));
        public static readonly RoutedEvent CancelEvent = RegisterEvent(nameof(Cancel));
        public static readonly RoutedEvent SystemSoundToggleClickEvent = RegisterEvent(nameof(SystemSoundToggleClick));
        public static readonly RoutedEvent MicSoundToggleClickEvent = RegisterEvent(nameof(MicSoundToggleClick));

        /// <summary>
        /// The wrappers store handlers in this element's routed-event store and not in a delegate
        /// field.
        /// </summary>
        public event RoutedEventHandler Pause { add => AddHandler(PauseEvent, value); remove => RemoveHandler(PauseEvent, value); }
        public event RoutedEventHandler Resume { add => AddHandler(ResumeEvent, value); remove => RemoveHandler(ResumeEvent, value); }
        public event RoutedEventHandler FinishRecording { add => AddHandler(FinishRecordingEvent, value); remove => RemoveHandler(FinishRecordingEvent, value); }
        public event RoutedEventHandler Cancel { add => AddHandler(CancelEvent, value); remove => RemoveHandler(CancelEvent, value); }
        public event RoutedEventHandler SystemSoundToggleClick { add => AddHandler(SystemSoundToggleClickEvent, value); remove => RemoveHandler(SystemSoundToggleClickEvent, value); }
        public event RoutedEventHandler MicSoundToggleClick { add => AddHandler(MicSoundToggleClickEvent, value); remove => RemoveHandler(MicSoundToggleClickEvent, value); }

        public RecorderControl()
        {
            InitializeComponent();
        }

        private static RoutedEvent RegisterEvent(string name)
        {
            // With bubble routing, an event raised here also reaches every ancestor, and any of
            // them may handle it.
            return EventManager.RegisterRoutedEvent(name, RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RecorderControl));
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast requires the property to be set on a RecorderControl; setting it on any
            // other element throws InvalidCastException.
            var control = (RecorderControl)d;
            var state = (State)e.NewValue;
            // WPF does not call this callback for the default value, so until State first changes,
            // button visibility is whatever the XAML sets. For example, Paused collapses pause and
            // shows resume, while Pausing still shows pause.
            control.PauseButton.Visibility = state == State.Paused ? Visibility.Collapsed : Visibility.Visible;
            control.ResumeButton.Visibility = state == State.Paused ? Visibility.Visible : Visibility.Collapsed;
            // Cancelling disables the control and all its children, so no further clicks can raise
            // events.
            control.IsEnabled = state != State.Cancelling;
        }

        /// <summary>
        /// Each click raises a new event with this control as its source, so the button itself
        /// stays hidden from handlers.
        /// </summary>
        private void PauseButton_Click(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(PauseEvent));

        private void ResumeButton_Click(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(ResumeEvent));

        private void FinishButton_Click(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(FinishRecordingEvent));

        private void CancelButton_Click(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(CancelEvent));

        private void SystemSoundIcon_Click(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(SystemSoundToggleClickEvent));

        private void MicSoundIcon_Click(object sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(MicSoundToggleClickEvent));
    }
}
