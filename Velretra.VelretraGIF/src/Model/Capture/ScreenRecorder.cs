/*
 * Records a screen region into a Motion JPEG writer, along with system and microphone audio, under
 * a small state machine. StartRecording creates one audio recorder per requested source. It opens
 * the frame writer with either an unbounded buffer or a trailing-window buffer, then starts a
 * background loop that captures frames about 25 times a second while the state stays Recording.
 * Pause, finish and cancel each change the state first and then await the loop task, so the loop
 * stops at its next state check before audio or the writer are touched. Elapsed time and sound
 * levels are published through PropertyChanged.
 */
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.AutoRecording;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// スクリーンを録画する
    /// </summary>
    public class ScreenRecorder : IScreenRecorder, INotifyPropertyChanged
    {
        /// <summary>
        /// Posted to the synchronization context captured when the write loop started, once elapsed
        /// time reaches the max recording time; raising it does not stop the recording.
        /// </summary>
        public event EventHandler<EventArgs> MaxRecordingTimeExceeded;
        /// <summary>
        /// Volatile because the write loop on a pool thread polls it between steps while the public
        /// methods change it from the caller's thread.
        /// </summary>
        private volatile State _currentState = State.Initial;
        private CaptureArea _captureArea;
        private string _motionJpegPath;
        private TimeSpan _elapsedTime;
        private TimeSpan _maxRecordingTime;

        /// <summary>
        /// Getter and setter lock on this instance, and the setter raises PropertyChanged only when
        /// the value changes; StartRecording resets the backing field directly, so that reset
        /// raises no notification.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get
            {
                lock (this)
                {
                    return _elapsedTime;
                }
            }
            set
            {
                lock (this)
                {
                    if (_elapsedTime == value)
                    {
                        return;
                    }
                    _elapsedTime = value;
                    OnPropertyChanged(nameof(ElapsedTime));
                }
            }
        }
        private SoundLevel _systemSoundLevel;
        /// <summary>
        /// Set to Low when a System recorder is created, High while the reported volume is above
        /// 0.005, and Unavailable once the recorder reports it cannot record, after which volume
        /// updates no longer change it.
        /// </summary>
        public SoundLevel SystemSoundLevel
        {
            get => _systemSoundLevel;
            private set
            {
                if (_systemSoundLevel == value)
                {
                    return;
                }
                _systemSoundLevel = value;
                OnPropertyChanged(nameof(SystemSoundLevel));
            }
        }

        private SoundLevel _micSoundLevel;
        /// <summary>
        /// Follows the same Low, High and Unavailable rules as SystemSoundLevel, driven by the Mic
        /// recorder's events.
        /// </summary>
        public SoundLevel MicSoundLevel
        {
            get => _micSoundLevel;
            private set
            {
                if (_micSoundLevel == value)
                {
                    return;
                }
                _micSoundLevel = value;
                OnPropertyChanged(nameof(MicSoundLevel));
            }
        }

        private readonly IScreenCapturer _screenCapturer;
        private readonly MotionJpegWriter _motionJpegWriter;
        private readonly AggregateAudioRecorder _audioRecorder;
        /// <summary>
        /// When set, audio and video buffers keep only this trailing span, and the duration passed
        /// at finish is capped to it.
        /// </summary>
        private readonly TimeSpan? _limitDuration;
        private volatile int _frameCount;
        /// <summary>
        /// Completes when the current write loop ends; it is replaced on each start or resume and
        /// awaited by pause, finish and cancel.
        /// </summary>
        private Task _loopTask;

        /// <param name="limitDuration">指定すると、最後のこの長さだけを残す（インスタントリプレイ）</param>
        public ScreenRecorder(IScreenCapturer screenCapturer, MotionJpegWriter motionJpegWriter, TimeSpan? limitDuration = null)
        {
            _screenCapturer = screenCapturer;
            _motionJpegWriter = motionJpegWriter;
            _limitDuration = limitDuration;
            _audioRecorder = new AggregateAudioRecorder();
        }

        /// <summary>
        /// Passed as a factory to each audio recorder, so audio buffers follow the same bounded or
        /// unbounded policy as the video buffer.
        /// </summary>
        private IAudioBufferStream CreateAudioBufferStream(NAudio.Wave.WaveFormat waveFormat, AudioSource audioSource)
        {
            return _limitDuration.HasValue
                ? new RawAudioLimitedDurationBufferStream(_limitDuration.Value, waveFormat, audioSource)
                : (IAudioBufferStream)new RawAudioBufferStream(waveFormat, audioSource);
        }

        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Pausing counts as recording, so finish and cancel are still accepted while a pause is in
        /// progress.
        /// </summary>
        public bool IsRecording => _currentState == State.Recording || _currentState == State.Paused || _currentState == State.Pausing;

        public void StartRecording(CaptureArea area, TimeSpan maxRecordingTime, Dictionary<AudioSource, bool> recordAudioSources)
        {
            // Only one recording per instance at a time; Reset returns the state to Initial after
            // finish or cancel.
            if (_currentState != State.Initial)
            {
                throw new InvalidOperationException("Current state is not initial");
            }

            // A source mapped to false still gets a recorder, created muted, so
            // UpdateAudioRecordingState can unmute it later without restarting.
            foreach (KeyValuePair<AudioSource, bool> keyvalue in recordAudioSources)
            {
                AudioSource source = keyvalue.Key;
                bool record = keyvalue.Value;

                switch (source)
                {
                    case AudioSource.System:
                    {
                        var recorder = new AudioRecorder(CreateAudioBufferStream);
                        recorder.SetMuted(!record);
                        SystemSoundLevel = SoundLevel.Low;

                        recorder.CurrentSoundVolumeChanged += (s, e) =>
                        {
                            if (SystemSoundLevel == SoundLevel.Unavailable)
                            {
                                return;
                            }
                            // 0.005 is the threshold between Low and High; a volume of 0.01 shows
                            // High and 0.003 shows Low.
                            if (e.Volume > 0.005)
                            {
                                SystemSoundLevel = SoundLevel.High;
                            }
                            else
                            {
                                SystemSoundLevel = SoundLevel.Low;
                            }
                        };

                        recorder.StateUpdated += (s, e) =>
                        {
                            if (e.State.RecordingState == RecordingState.Unavailable)
                            {
                                SystemSoundLevel = SoundLevel.Unavailable;
                            }
                        };

                        _audioRecorder.AddAudioRecorder(recorder);
                        break;
                    }
                    case AudioSource.Mic:
                    {
                        var recorder = new MicRecorder(CreateAudioBufferStream);
                        recorder.SetMuted(!record);
                        MicSoundLevel = SoundLevel.Low;

                        recorder.CurrentSoundVolumeChanged += (s, e) =>
                        {
                            if (MicSoundLevel == SoundLevel.Unavailable)
                            {
                                return;
                            }
                            if (e.Volume > 0.005)
                            {
                                MicSoundLevel = SoundLevel.High;
                            }
                            else
                            {
                                MicSoundLevel = SoundLevel.Low;
                            }
                        };

                        recorder.StateUpdated += (s, e) =>
                        {
                            if (e.State.RecordingState == RecordingState.Unavailable)
                            {
                                MicSoundLevel = SoundLevel.Unavailable;
                            }
                        };
                        _audioRecorder.AddAudioRecorder(recorder);
                        break;
                    }
                    default:
                    {
                        // Only System and Mic are handled; any other key throws before audio
                        // recording or frame writing starts.
                        throw new ArgumentException($"Unsupported source : {source}");
                    }
                }
            }

            _audioRecorder.StartRecording();

            _captureArea = area;
            _maxRecordingTime = maxRecordingTime;
            // The writer buffer matches the audio policy: a trailing window when _limitDuration is
            // set, otherwise every frame is kept.
            _motionJpegWriter.StartWriting(_limitDuration.HasValue ? new LimitedDurationBufferStream<TimeBuffer>(_limitDuration.Value) : new SimpleBufferStream<TimeBuffer>());
            _elapsedTime = TimeSpan.Zero;
            _frameCount = 0;

            // Must be Recording before the loop starts, because the loop exits as soon as it sees
            // any other state.
            _currentState = State.Recording;

            // RunWriteLoop is async void, so its completion and any exception reach callers only
            // through this TaskCompletionSource.
            var tcs = new TaskCompletionSource<bool>();
            RunWriteLoop(tcs);
            _loopTask = tcs.Task;
        }

        public async Task PauseRecording()
        {
            if (_currentState != State.Recording)
            {
                throw new InvalidOperationException("Current state is not recording");
            }

            // Setting Pausing first makes the loop exit at its next check, and awaiting it means
            // no frame is written after the pause returns.
            _currentState = State.Pausing;

            _audioRecorder.PauseRecording();
            await _loopTask;

            _currentState = State.Paused;
        }

        public void ResumeRecording()
        {
            if (_currentState != State.Paused)
            {
                throw new InvalidOperationException("Current state is not paused");
            }

            // The state is set to Recording before the new loop starts, since a loop started in
            // Paused would exit at once.
            _audioRecorder.ResumeRecording();
            _currentState = State.Recording;

            var tcs = new TaskCompletionSource<bool>();
            RunWriteLoop(tcs);
            _loopTask = tcs.Task;
        }

        public async Task<RecordedVideo> FinishRecordingAsync()
        {
            if (_currentState != State.Recording && _currentState != State.Pausing && _currentState != State.Paused)
            {
                throw new InvalidOperationException("FinishRecordingAsync can only be called when state is recording, pausing or paused");
            }

            // Leaving Recording stops the loop; if already paused, the finished loop task returns
            // immediately.
            _currentState = State.Finalizing;
            await _loopTask;
            Console.WriteLine($"ElapsedTime={ElapsedTime} , fps={(_frameCount / ElapsedTime.TotalSeconds)}");

            // Null audio streams are dropped before they are handed to the writer.
            var audioBufferStreams =
                (await _audioRecorder.StopRecording())
                .Where(x => x != null)
                .ToList();
            // The duration is the smaller of the replay limit and elapsed time; with no limit the
            // lifted comparison is false and ElapsedTime is used. A 10 s limit and 25 s elapsed
            // gives 10 s.
            MotionJpegWriter.RecordingInfo recordingInfo = await _motionJpegWriter.FinishWriting(_limitDuration < ElapsedTime ? _limitDuration.Value : ElapsedTime, audioBufferStreams, null);

            var video = new RecordedVideo(
                RecordedVideo.EncodingFormat.Mjpg,
                recordingInfo.VideoPath,
                _captureArea.Width,
                _captureArea.Height,
                _captureArea.Scale,
                recordingInfo.ElapsedTime,
                recordingInfo.Fps,
                recordingInfo.SystemAudioPath,
                recordingInfo.MicAudioPath);

            // Reset runs only after the video is built, because it clears _captureArea, whose size
            // the video reads.
            Reset();

            return video;
        }

        public async Task CancelRecording()
        {
            if (_currentState != State.Recording && _currentState != State.Pausing && _currentState != State.Paused)
            {
                throw new InvalidOperationException("CancelRecording can only be called when state is recording, pausing or paused");
            }

            _currentState = State.Cancelling;
            await _loopTask;
            // Audio is stopped only if some recorder is still recording, and its streams are
            // discarded.
            if (_audioRecorder.IsRecordingAny)
            {
                await _audioRecorder.StopRecording();
            }

            await _motionJpegWriter.CancelWriting();

            if (_motionJpegPath != null)
            {
                // Deletion errors are swallowed so cancelling still reaches Reset.
                try
                {
                    File.Delete(_motionJpegPath);
                }
                catch (Exception)
                {
                }
            }

            Reset();
        }

        private void Reset()
        {
            _motionJpegPath = null;
            _captureArea = null;
            _currentState = State.Initial;
        }

        private enum State
        {
            Initial,
            Recording,
            Paused,
            Pausing,
            Cancelling,
            Finalizing,
        }

        /// <summary>
        /// Area and max time are copied up front so a later Reset clearing _captureArea does not
        /// affect a running loop; the context is taken on the calling thread so elapsed-time
        /// updates and the max-time event are posted back there.
        /// </summary>
        private async void RunWriteLoop(TaskCompletionSource<bool> tcs)
        {
            CaptureArea area = _captureArea;
            TimeSpan maxRecordingTime = _maxRecordingTime;
            SynchronizationContext context = SynchronizationContext.Current;

            var loopTask = Task.Run(() =>
            {
                // One bitmap of the capture size is reused for every frame and disposed when the
                // loop ends.
                using (var bitmap = new Bitmap(area.Width, area.Height))
                {
                    while (_currentState == State.Recording)
                    {
                        DateTime now = DateTime.Now;

                        _screenCapturer.CaptureScreenAsync(area, bitmap, true, false).Wait();

                        // The state is rechecked after each blocking step, so a pause, finish or
                        // cancel is noticed without writing a further frame.
                        if (_currentState != State.Recording)
                        {
                            return;
                        }

                        _motionJpegWriter.AddFrameAsync(bitmap).Wait();
                        if (_currentState != State.Recording)
                        {
                            return;
                        }

                        DateTime after = DateTime.Now;
                        TimeSpan elapsed = after - now;
                        // The loop targets 25 fps, a 40 ms interval. If capture and write take 15
                        // ms it sleeps 25 ms; if they take 60 ms it does not sleep, and that frame
                        // counts as 60 ms.
                        const double fps = 25.0;
                        var frameInterval = TimeSpan.FromSeconds(1.0 / fps);

                        if (frameInterval > elapsed)
                        {
                            Thread.Sleep(frameInterval - elapsed);
                            if (_currentState != State.Recording)
                            {
                                return;
                            }

                            // Measured again after sleeping, so the added time reflects the real
                            // frame period, including any oversleep.
                            elapsed = DateTime.Now - now;
                        }

                        _frameCount++;

                        // ElapsedTime grows only by measured frame periods, so time spent paused
                        // is not counted.
                        context.Post(_ =>
                        {
                            ElapsedTime += elapsed;
                        }, null);

                        // Checked after every frame; once it holds, the event is posted again on
                        // each following frame until the state changes.
                        if (ElapsedTime >= maxRecordingTime)
                        {
                            context.Post(_ =>
                            {
                                MaxRecordingTimeExceeded?.Invoke(this, EventArgs.Empty);
                            }, null);
                        }
                    }
                }
            });

            // A failure in capture or writing ends the loop and is rethrown to whoever awaits
            // _loopTask.
            try
            {
                await loopTask;
                tcs.SetResult(true);
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each entry maps a source to whether it should record; false mutes that source's recorder
        /// inside the aggregate.
        /// </summary>
        public void UpdateAudioRecordingState(Dictionary<AudioSource, bool> audioRecordingStates)
        {
            foreach (KeyValuePair<AudioSource, bool> pair in audioRecordingStates)
            {
                AudioSource source = pair.Key;
                bool muted = !pair.Value;
                _audioRecorder.SetMuted(source, muted);
            }
        }
    }
}
