/*
 * Records system output audio through WASAPI loopback into an IAudioBufferStream made by the
 * injected factory. StartRecording opens a silent playback stream and the loopback capture. The
 * capture callback appends timestamped byte buffers while the state is Recording, and
 * StopRecording waits for the device to report that it stopped before handing back the stream.
 * Pause and resume only flip the state that the callback checks. Mute either zero-fills captured
 * buffers or, when muted from the start, delays starting the device and pads the gap later. Each
 * state or mute change raises StateUpdated with a fresh snapshot.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using NAudio.Wave;

using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model.Audio
{
    public sealed class AudioRecorder : IAudioRecorder
    {
        /// <summary>
        /// Paused counts as recording: the devices stay open and only the callback stops storing
        /// data.
        /// </summary>
        public bool IsRecording => _recordingState == RecordingState.Recording || _recordingState == RecordingState.Paused;

        /// <summary>
        /// Builds a new snapshot on each read, so handlers cannot change the recorder through it.
        /// </summary>
        public AudioRecorderState State => new AudioRecorderState { RecordingState = _recordingState, IsMuted = _isMuted };

        /// <summary>
        /// Invoked once per StartRecording with the loopback format and AudioSource.System; the
        /// stream it returns receives every stored buffer and is what StopRecording returns.
        /// </summary>
        private readonly Func<WaveFormat, AudioSource, IAudioBufferStream> _audioBufferStreamFactory;


        /// <summary>
        /// These fields are written by the public methods and event handlers and read from the
        /// capture callback thread, hence volatile.
        /// </summary>
        private volatile WaveOutEvent _waveOutEvent;
        private volatile WasapiLoopbackCapture _wasapiLoopbackCapture;

        /// <summary>
        /// True only once the loopback device has actually started; it stays false while a
        /// recording that began muted has not been unmuted.
        /// </summary>
        private volatile bool _isRecordingStarted;

        /// <summary>
        /// Non-null only while StopRecording is waiting for the RecordingStopped event.
        /// </summary>
        private volatile TaskCompletionSource<bool> _recordingStoppedSource;

        private volatile IAudioBufferStream _bufferStream;

        private volatile bool _isVolumeCalculationSupported;
        private volatile bool _isMuted;

        private volatile RecordingState _recordingState;

        /// <summary>
        /// Set when the callback stores a non-muted buffer; StopRecording resets the stream if it
        /// is still false.
        /// </summary>
        private volatile bool _isRecordedAny;

        /// <summary>
        /// Origin for measuring the muted gap that SetMuted pads when capture starts late; cleared
        /// by StopRecording.
        /// </summary>
        private DateTimeOffset? _recordingStartTime;

        public event EventHandler<VolumeEventArgs> CurrentSoundVolumeChanged;

        public event EventHandler<AudioRecorderStateUpdateEventArgs> StateUpdated;

        public AudioRecorder(Func<WaveFormat, AudioSource, IAudioBufferStream> audioBufferStreamFactory)
        {
            _audioBufferStreamFactory = audioBufferStreamFactory;
        }

        /// <summary>
        /// Releases only the playback and capture devices; the buffer stream is not touched here.
        /// </summary>
        public void Dispose()
        {
            _waveOutEvent?.Dispose();
            _wasapiLoopbackCapture?.Dispose();
        }

        public void StartRecording()
        {
            // Only a recorder in the Initializing state can start; in any other state this returns
            // without doing anything.
            if (_recordingState != RecordingState.Initializing)
            {
                return;
            }

            _isRecordedAny = false;

            // WASAPI loopback delivers no data while nothing is playing, so a zero-gain 500 Hz
            // sine is played to keep a silent output stream active; if that fails, the recorder
            // becomes Unavailable before any capture object exists.
            var waveOutEvent = new WaveOutEvent();
            var signalGenerator = new NAudio.Wave.SampleProviders.SignalGenerator
            {
                Gain = 0,
                Frequency = 500,
                Type = NAudio.Wave.SampleProviders.SignalGeneratorType.Sin
            };

            try
            {
                waveOutEvent.Init(signalGenerator);
                waveOutEvent.Play();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Initializing waveOutEvent failed : {e}");
                waveOutEvent.Dispose();

                UpdateRecordingState(RecordingState.Unavailable);

                return;
            }

            _waveOutEvent = waveOutEvent;

            _wasapiLoopbackCapture = new WasapiLoopbackCapture();

            var waveFormat = _wasapiLoopbackCapture.WaveFormat;
            // Peak metering is enabled only for 32-bit float; other formats are still recorded but
            // raise no CurrentSoundVolumeChanged events.
            if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat && waveFormat.BitsPerSample == 32)
            {
                _isVolumeCalculationSupported = true;
            }

            _bufferStream = _audioBufferStreamFactory.Invoke(waveFormat, AudioSource.System);

            _waveOutEvent.PlaybackStopped += (_, __) =>
            {
                _waveOutEvent?.Dispose();
                _waveOutEvent = null;
            };

            // Completes the wait in StopRecording; the null check lets a stop that nobody awaits
            // pass harmlessly.
            _wasapiLoopbackCapture.RecordingStopped += (s, a) => _recordingStoppedSource?.SetResult(true);

            _wasapiLoopbackCapture.DataAvailable += WasapiLoopbackCapture_DataAvailable;

            // Taken before capture starts so that a later unmute measures the muted gap from the
            // same origin.
            _recordingStartTime = DateTimeOffset.Now;

            // When muted at start, the device is left unstarted while the state still becomes
            // Recording; SetMuted starts it on unmute.
            if (!_isMuted)
            {
                try
                {
                    _wasapiLoopbackCapture.StartRecording();

                    _isRecordingStarted = true;
                }
                catch (Exception e)
                {
                    // A failed start releases both devices so the recorder ends Unavailable with
                    // nothing left open.
                    Console.WriteLine($"wasapiLoopbackCapture.StartRecording failed : {e}");

                    _waveOutEvent?.Dispose();
                    _waveOutEvent = null;

                    _wasapiLoopbackCapture?.Dispose();
                    _wasapiLoopbackCapture = null;

                    _isRecordingStarted = false;

                    UpdateRecordingState(RecordingState.Unavailable);

                    return;
                }
            }

            UpdateRecordingState(RecordingState.Recording);
        }

        /// <summary>
        /// The device keeps running while paused; the callback simply discards data, so paused time
        /// leaves no bytes in the stream.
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
        /// Unmuting a recording that began muted first pads silence and then starts the device; in
        /// every other case only the mute flag changes, and the callback zero-fills or copies data
        /// to match.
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
                    // Elapsed time since start, paused time included, becomes zero bytes. Example:
                    // 384000 average bytes per second, BlockAlign 8 and 0.1234 s give 47385 bytes,
                    // rounded down to 47384 so the padding ends on a whole frame.
                    var offTimeOfTotalSeconds = (DateTimeOffset.Now - _recordingStartTime.Value).TotalSeconds;

                    if (offTimeOfTotalSeconds > 0)
                    {
                        var waveFormat = _wasapiLoopbackCapture.WaveFormat;

                        var offTimeBufferSize = (int)(waveFormat.AverageBytesPerSecond * offTimeOfTotalSeconds);

                        offTimeBufferSize = offTimeBufferSize / waveFormat.BlockAlign * waveFormat.BlockAlign;

                        var offTimeBuffer = new byte[offTimeBufferSize];

                        _bufferStream.AddBuffer(new TimeBuffer(DateTimeOffset.Now, offTimeBuffer));
                    }

                    try
                    {
                        // If starting fails here, both devices are released and the state becomes
                        // Unavailable while the mute flag is left as it was.
                        _wasapiLoopbackCapture.StartRecording();

                        _isRecordingStarted = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"wasapiLoopbackCapture.StartRecording failed : {e}");

                        _waveOutEvent?.Dispose();
                        _waveOutEvent = null;

                        _wasapiLoopbackCapture?.Dispose();
                        _wasapiLoopbackCapture = null;

                        _isRecordingStarted = false;

                        UpdateRecordingState(RecordingState.Unavailable);

                        return;
                    }
                }
            }

            UpdateMuted(isMuted);
        }

        /// <summary>
        /// Returns null unless Recording or Paused, so a second call or a call before start yields
        /// nothing.
        /// </summary>
        public async Task<IAudioBufferStream> StopRecording()
        {
            if (_recordingState != RecordingState.Recording && _recordingState != RecordingState.Paused)
            {
                return null;
            }

            if (_isRecordingStarted)
            {
                // The completion source must exist before StopRecording is called, because
                // RecordingStopped may fire at once; if it were created afterwards, SetResult
                // would be skipped and the await would never finish.
                _recordingStoppedSource = new TaskCompletionSource<bool>();

                _wasapiLoopbackCapture.StopRecording();

                await _recordingStoppedSource.Task;

                _recordingStoppedSource = null;
            }

            _waveOutEvent.Stop();

            _wasapiLoopbackCapture?.Dispose();
            _wasapiLoopbackCapture = null;

            var bufferStream = _bufferStream;

            _bufferStream = null;

            _recordingStartTime = null;

            // If only zero-filled buffers were added, whether from muting or from padding, the
            // stream is Reset before it is returned.
            if (!_isRecordedAny)
            {
                bufferStream.Reset();
            }

            UpdateRecordingState(RecordingState.Stopped);

            return bufferStream;
        }

        private void WasapiLoopbackCapture_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (_isVolumeCalculationSupported)
            {
                // Peak absolute sample of this block, reported even while paused or stopped
                // because it is computed before the state check.
                float max = 0.0f;

                var waveBuffer = new WaveBuffer(e.Buffer);

                // Each float sample takes 4 bytes, so 3840 recorded bytes give 960 samples.
                for (var index = 0; index < e.BytesRecorded / 4; index++)
                {
                    var sample = waveBuffer.FloatBuffer[index];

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

            // A full-length buffer is added even when muted, left as zeros, so the stored timeline
            // has no holes.
            byte[] captureBuffer = new byte[e.BytesRecorded];

            // ミュート中は声を入れない
            if (!_isMuted)
            {
                Array.Copy(e.Buffer, 0, captureBuffer, 0, e.BytesRecorded);

                _isRecordedAny = true;
            }

            _bufferStream.AddBuffer(new TimeBuffer(DateTimeOffset.Now, captureBuffer));
        }

        private void UpdateRecordingState(RecordingState recordingState)
        {
            // The field is set before the event fires so that handlers reading State see the new
            // value.
            _recordingState = recordingState;

            StateUpdated?.Invoke(this, new AudioRecorderStateUpdateEventArgs { State = State });
        }

        private void UpdateMuted(bool isMuted)
        {
            _isMuted = isMuted;

            StateUpdated?.Invoke(this, new AudioRecorderStateUpdateEventArgs { State = State });
        }
    }

    public class AudioRecorderState
    {
        public RecordingState RecordingState { get; set; }

        public bool IsMuted { get; set; }
    }

    public class AudioRecorderStateUpdateEventArgs : EventArgs
    {
        public AudioRecorderState State { get; set; }
    }

    /// <summary>
    /// Buffer stream that keeps the wave format and audio source given at construction, alongside
    /// the buffer handling it inherits from SimpleBufferStream.
    /// </summary>
    public class RawAudioBufferStream : SimpleBufferStream<TimeBuffer>, IAudioBufferStream
    {
        public WaveFormat WaveFormat { get; private set; }


        public AudioSource AudioSource { get; private set; }

        public RawAudioBufferStream(WaveFormat waveFormat, AudioSource audioSource)
        {
            WaveFormat = waveFormat;

            AudioSource = audioSource;
        }
    }
}
