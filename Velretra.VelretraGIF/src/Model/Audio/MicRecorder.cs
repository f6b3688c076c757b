/*
 * Records the default microphone through WaveInEvent into an IAudioBufferStream made by the
 * injected factory, following the same start, pause, mute and stop flow as the loopback recorder
 * but with no silent playback stream. The capture callback reports the peak level and appends
 * timestamped buffers only while the state is Recording. Muting zero-fills buffers, or, if set
 * before start, postpones starting the device until unmute pads the gap. StopRecording waits for
 * RecordingStopped, releases the device and returns the detached stream.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using NAudio.Wave;

using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model.Audio
{
    public class MicRecorder : IAudioRecorder
    {
        public bool IsRecording => _recordingState == RecordingState.Recording || _recordingState == RecordingState.Paused;

        public AudioRecorderState State => new AudioRecorderState { RecordingState = _recordingState, IsMuted = _isMuted };

        /// <summary>
        /// Invoked once per StartRecording with the microphone format and AudioSource.Mic.
        /// </summary>
        private readonly Func<WaveFormat, AudioSource, IAudioBufferStream> _audioBufferStreamFactory;


        /// <summary>
        /// Written by the public methods and read by the capture callback thread, hence volatile
        /// like the other fields.
        /// </summary>
        private volatile WaveInEvent _waveInEvent;

        /// <summary>
        /// False while a recording that began muted has not yet been unmuted; SetMuted and
        /// StopRecording branch on it.
        /// </summary>
        private volatile bool _isRecordingStarted;

        private volatile TaskCompletionSource<bool> _recordingStoppedSource;

        private volatile IAudioBufferStream _bufferStream;

        private volatile bool _isVolumeCalculationSupported;
        private volatile bool _isMuted;

        private volatile RecordingState _recordingState;

        /// <summary>
        /// Stays false when every stored buffer was zero-filled, which makes StopRecording reset
        /// the stream.
        /// </summary>
        private volatile bool _isRecordedAny;

        private DateTimeOffset? _recordingStartTime;

        public event EventHandler<VolumeEventArgs> CurrentSoundVolumeChanged;

        public event EventHandler<AudioRecorderStateUpdateEventArgs> StateUpdated;

        public MicRecorder(Func<WaveFormat, AudioSource, IAudioBufferStream> audioBufferStreamFactory)
        {
            _audioBufferStreamFactory = audioBufferStreamFactory;
        }

        public void Dispose()
        {
            _waveInEvent?.Dispose();
        }

        public void StartRecording()
        {
            // Only the Initializing state can start a recording; any other state returns without
            // doing anything.
            if (_recordingState != RecordingState.Initializing)
            {
                return;
            }

            _isRecordedAny = false;

            _waveInEvent = new WaveInEvent();

            var waveFormat = _waveInEvent.WaveFormat;
            // Peak metering is enabled only for 16-bit PCM; other formats are recorded without
            // volume events.
            if (waveFormat.Encoding == WaveFormatEncoding.Pcm && waveFormat.BitsPerSample == 16)
            {
                _isVolumeCalculationSupported = true;
            }

            _bufferStream = _audioBufferStreamFactory.Invoke(waveFormat, AudioSource.Mic);

            _waveInEvent.DataAvailable += WaveInEventOnDataAvailable;

            // Completes the wait in StopRecording; when no stop is pending, the null check makes
            // this a no-op.
            _waveInEvent.RecordingStopped += (s, a) => _recordingStoppedSource?.SetResult(true);

            _recordingStartTime = DateTimeOffset.Now;

            // If muted before start, the device is not started yet the state still becomes
            // Recording, so a later unmute can start it.
            if (!_isMuted)
            {
                try
                {
                    _waveInEvent.StartRecording();

                    _isRecordingStarted = true;
                }
                catch (Exception e)
                {
                    // A failed start releases the device and leaves the recorder Unavailable.
                    Console.WriteLine($"_waveInEvent.StartRecording failed : {e}");

                    _waveInEvent?.Dispose();
                    _waveInEvent = null;

                    _isRecordingStarted = false;

                    UpdateRecordingState(RecordingState.Unavailable);

                    return;
                }
            }

            UpdateRecordingState(RecordingState.Recording);
        }

        /// <summary>
        /// Only the state changes; the device keeps delivering data, which the callback then
        /// discards.
        /// </summary>
        public void PauseRecording()
        {
            if (_recordingState == RecordingState.Recording)
            {
                UpdateRecordingState(RecordingState.Paused);
            }
        }

        public void ResumeRecording()
        {
            if (_recordingState == RecordingState.Paused)
            {
                UpdateRecordingState(RecordingState.Recording);
            }
        }

        /// <summary>
        /// Unmuting a recording that started muted pads zero bytes for the time already elapsed and
        /// then starts the device; other calls just store the flag and raise StateUpdated.
        /// </summary>
        public void SetMuted(bool isMuted)
        {
            if (_recordingState == RecordingState.Unavailable)
            {
                return;
            }

            if (_recordingState == RecordingState.Recording || _recordingState == RecordingState.Paused)
            {
                if (!_isRecordingStarted && !isMuted)
                {
                    var offTimeOfTotalSeconds = (DateTimeOffset.Now - _recordingStartTime.Value).TotalSeconds;

                    if (offTimeOfTotalSeconds > 0)
                    {
                        var waveFormat = _waveInEvent.WaveFormat;

                        var offTimeBufferSize = (int)(waveFormat.AverageBytesPerSecond * offTimeOfTotalSeconds);

                        // Rounds down to whole frames. Example: 16000 average bytes per second,
                        // BlockAlign 2 and 0.3337 s give 5339 bytes, trimmed to 5338.
                        offTimeBufferSize = offTimeBufferSize / waveFormat.BlockAlign * waveFormat.BlockAlign;

                        var offTimeBuffer = new byte[offTimeBufferSize];

                        _bufferStream.AddBuffer(new TimeBuffer(DateTimeOffset.Now, offTimeBuffer));
                    }

                    try
                    {
                        _waveInEvent.StartRecording();

                        _isRecordingStarted = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"_waveInEvent.StartRecording failed : {e}");

                        _waveInEvent?.Dispose();
                        _waveInEvent = null;

                        _isRecordingStarted = false;

                        UpdateRecordingState(RecordingState.Unavailable);

                        return;
                    }
                }
            }

            UpdateMuted(isMuted);
        }

        public async Task<IAudioBufferStream> StopRecording()
        {
            if (_recordingState != RecordingState.Recording && _recordingState != RecordingState.Paused)
            {
                return null;
            }

            if (_isRecordingStarted)
            {
                // Created before stopping the device, because RecordingStopped may fire
                // immediately and would otherwise find no source to complete.
                _recordingStoppedSource = new TaskCompletionSource<bool>();

                _waveInEvent.StopRecording();

                await _recordingStoppedSource.Task;

                _recordingStoppedSource = null;
            }

            _waveInEvent?.Dispose();
            _waveInEvent = null;

            var bufferStream = _bufferStream;

            _bufferStream = null;

            _recordingStartTime = null;

            // A stream that received only zero-filled buffers is Reset before it is handed back.
            if (!_isRecordedAny)
            {
                bufferStream.Reset();
            }

            UpdateRecordingState(RecordingState.Stopped);

            return bufferStream;
        }

        private void WaveInEventOnDataAvailable(object sender, WaveInEventArgs e)
        {
            if (_isVolumeCalculationSupported)
            {
                float max = 0.0f;

                var waveBuffer = new WaveBuffer(e.Buffer);

                // Each 16-bit sample takes 2 bytes; dividing by 32768 maps it to about -1.0 to
                // 1.0, so -16384 becomes -0.5 and counts as 0.5, and -32768 gives exactly 1.0.
                for (var index = 0; index < e.BytesRecorded / 2; index++)
                {
                    var sample = waveBuffer.ShortBuffer[index] / 32768.0f;

                    // absolute value 
                    if (sample < 0.0f)
                    {
                        sample = -sample;
                    }

                    // is this the max value?
                    if (sample > max)
                    {
                        max = sample;
                    }
                }

                CurrentSoundVolumeChanged?.Invoke(this, new VolumeEventArgs(max));
            }

            // スレッドが処理していないなどによりlockが入ってバッファに格納できないことがあってはならないので対策
            // 一時停止中のデータ受信待ちと録画終了済みのデータ受信待ちに注意
            if (_recordingState != RecordingState.Recording)
            {
                return;
            }

            // When muted, a zero-filled buffer of the same length is stored, keeping the timeline
            // continuous.
            byte[] captureBuffer = new byte[e.BytesRecorded];

            // ミュート中は声を入れない
            if (!_isMuted)
            {
                Array.Copy(e.Buffer, 0, captureBuffer, 0, e.BytesRecorded);

                _isRecordedAny = true;
            }

            _bufferStream.AddBuffer(new TimeBuffer(DateTimeOffset.Now, captureBuffer));
        }

        /// <summary>
        /// The state is written before StateUpdated fires so handlers read the new value.
        /// </summary>
        private void UpdateRecordingState(RecordingState recordingState)
        {
            _recordingState = recordingState;

            StateUpdated?.Invoke(this, new AudioRecorderStateUpdateEventArgs { State = State });
        }

        private void UpdateMuted(bool isMuted)
        {
            _isMuted = isMuted;

            StateUpdated?.Invoke(this, new AudioRecorderStateUpdateEventArgs { State = State });
        }
    }
}
