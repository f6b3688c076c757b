/*
 * Drives an icon animation for a sound level. Update stores the icon set and the level. For
 * Disabled it shows the disabled icon; for Unavailable it shows the disabled icon and sets the
 * error flag. For any other level it shows the current frame and starts a 200 ms DispatcherTimer.
 * Each tick moves the frame index: Low steps down and rests at 0, while other levels bounce
 * between frame 1 and the last frame. CurrentIconPath and IsErrorVisible are reactive properties
 * for binding, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Reactive.Bindings;
#pragma warning disable CS1591


namespace Velretra.VelretraGIF.UI.Capture
{
    public class SoundAnimatedIconControlViewModel : IDisposable
    {
        /// <summary>
        /// Each frame stays on screen for 200 ms.
        /// </summary>
        private static readonly TimeSpan ImageChangeInterval = TimeSpan.FromMilliseconds(200);

        private List<string> _svgPathsForSoundEnabled;
        private string _svgPathForSoundDisabled;
        private Model.Capture.SoundLevel _currentSoundLevel;

        /// <summary>
        /// Remembers the previous frame so a tick can tell whether the animation is rising or
        /// falling.
        /// </summary>
        private int _lastEnabledImageIndex = 0;
        private int _currentEnabledImageIndex = 0;

        public ReactiveProperty<string> CurrentIconPath { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<bool> IsErrorVisible { get; } = new ReactiveProperty<bool>();

        /// <summary>
        /// Ticks run on the dispatcher of the thread that created the view model.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();

        public SoundAnimatedIconControlViewModel()
        {
            IsErrorVisible.Value = false;
            _timer.Interval = ImageChangeInterval;
            _timer.Tick += _timer_Tick;
        }

        public void Dispose()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Stops the timer first so no tick runs against half-updated state. The frame index is
        /// kept across enabled levels, so a level change continues from the current frame. An empty
        /// icon list throws at the indexer below.
        /// </summary>
        public void Update(List<string> svgPathsForSoundEnabled, string svgPathForSoundDisabled, Model.Capture.SoundLevel soundLevel)
        {
            _timer.Stop();
            _svgPathsForSoundEnabled = svgPathsForSoundEnabled;
            _svgPathForSoundDisabled = svgPathForSoundDisabled;
            _currentSoundLevel = soundLevel;
            if (soundLevel == Model.Capture.SoundLevel.Disabled)
            {
                _lastEnabledImageIndex = 0;
                _currentEnabledImageIndex = 0;
                CurrentIconPath.Value = svgPathForSoundDisabled;
                IsErrorVisible.Value = false;
            }
            else if (soundLevel == Model.Capture.SoundLevel.Unavailable)
            {
                // 音が出ないときは0にする（後で音が出るようになったときの開始位置のため）
                _lastEnabledImageIndex = 0;
                _currentEnabledImageIndex = 0;
                CurrentIconPath.Value = svgPathForSoundDisabled;
                IsErrorVisible.Value = true;
            }
            else
            {
                // Shows the current frame at once instead of waiting for the first tick.
                CurrentIconPath.Value = svgPathsForSoundEnabled[_currentEnabledImageIndex];
                IsErrorVisible.Value = false;
                _timer.Start();
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Unavailable passes this guard, but Update never starts the timer for that level.
            if (_currentSoundLevel == Model.Capture.SoundLevel.Disabled || _svgPathsForSoundEnabled == null)
                return;
            // Low steps down one frame per tick and then rests at 0, for example 3, 2, 1, 0, 0.
            if (_currentSoundLevel == Model.Capture.SoundLevel.Low)
            {
                if (_currentEnabledImageIndex != 0)
                {
                    _lastEnabledImageIndex = _currentEnabledImageIndex;
                    _currentEnabledImageIndex--;
                }
            }
            else
            {
                // Other levels bounce between frame 1 and the last frame. With four icons starting
                // at 0, the frames run 1, 2, 3, 2, 1, 2, 3. The end check must come first so the
                // last frame always turns back.
                if (_currentEnabledImageIndex >= _svgPathsForSoundEnabled.Count - 1)
                {
                    // 下降
                    _lastEnabledImageIndex = _currentEnabledImageIndex;
                    _currentEnabledImageIndex--;
                }
                else if (_currentEnabledImageIndex <= 1)
                {
                    // 上昇
                    _lastEnabledImageIndex = _currentEnabledImageIndex;
                    _currentEnabledImageIndex++;
                }
                else if (_currentEnabledImageIndex >= _lastEnabledImageIndex)
                {
                    // 上昇
                    _lastEnabledImageIndex = _currentEnabledImageIndex;
                    _currentEnabledImageIndex++;
                }
                else
                {
                    // 下降
                    _lastEnabledImageIndex = _currentEnabledImageIndex;
                    _currentEnabledImageIndex--;
                }
            }

            CurrentIconPath.Value = _svgPathsForSoundEnabled[_currentEnabledImageIndex];
        }
    }
}
