/*
 * Records the computer's audio output through WASAPI loopback into a duration-limited buffer
 * stream while a silent tone plays. StartRecording sets up playback and capture, and each captured
 * chunk is copied with a timestamp into the stream. StopRecording must follow StartRecording: it
 * waits for the capture's stop event, releases the capture and hands the filled stream to the
 * caller.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
	public class AudioRecorder : IDisposable
	{
		private readonly TimeSpan _limitDuration;
		private volatile WaveOutEvent _waveOutEvent;
		private volatile WasapiLoopbackCapture _wasapiLoopbackCapture;
		private volatile bool _isRecording;
		/// <summary>
		/// Created only inside StopRecording and completed by the RecordingStopped handler, so
		/// StopRecording can await the capture actually stopping.
		/// </summary>
		private volatile TaskCompletionSource<bool> _recordingStoppedSource;
		private volatile RawAudioLimitedDurationBufferStream _bufferStream;

		public bool IsRecording
		{
			get { return _isRecording; }
		}

		public AudioRecorder(TimeSpan limitDuration)
		{
			_limitDuration = limitDuration;
		}

		public void Dispose()
		{
			_waveOutEvent?.Dispose();
			_wasapiLoopbackCapture?.Dispose();
		}

		public void StartRecording()
		{
			_waveOutEvent = new WaveOutEvent();
			// A zero-gain sine keeps the output device rendering, so loopback capture, which only
			// sees rendered audio, keeps delivering data during silence.
			var signalGenerator = new SignalGenerator()
			{
				Gain = 0.0,
				Frequency = 500,
				Type = SignalGeneratorType.Sin
			};
			_waveOutEvent.Init(signalGenerator);
			_waveOutEvent.Play();

			_wasapiLoopbackCapture = new WasapiLoopbackCapture();
			_bufferStream = new RawAudioLimitedDurationBufferStream(_limitDuration, _wasapiLoopbackCapture.WaveFormat);

			_waveOutEvent.PlaybackStopped += (_, __) =>
			{
				_waveOutEvent?.Dispose();
				_waveOutEvent = null;
			};
			_wasapiLoopbackCapture.RecordingStopped += (s, a) =>
			{
				_recordingStoppedSource?.SetResult(true);
			};
			_wasapiLoopbackCapture.DataAvailable += WasapiLoopbackCapture_DataAvailable;
			_wasapiLoopbackCapture.StartRecording();

			_isRecording = true;
		}

		public async Task<RawAudioLimitedDurationBufferStream> StopRecording()
		{
			if (!_isRecording)
			{
				throw new Exception("Invalid state");
			}

			_isRecording = false;

			_recordingStoppedSource = new TaskCompletionSource<bool>();
			_wasapiLoopbackCapture.StopRecording();
			_waveOutEvent.Stop();
			await _recordingStoppedSource.Task;
			_recordingStoppedSource = null;
			_wasapiLoopbackCapture?.Dispose();
			_wasapiLoopbackCapture = null;

			var bufferStream = _bufferStream;
			_bufferStream = null;
			return bufferStream;
		}

		private void WasapiLoopbackCapture_DataAvailable(object sender, WaveInEventArgs e)
		{
			if (!_isRecording)
			{
				return;
			}
			// The chunk is copied because e.Buffer belongs to the capture and may be reused for
			// the next chunk.
			var buffer = new byte[e.BytesRecorded];
			Array.Copy(e.Buffer, 0, buffer, 0, e.BytesRecorded);
			_bufferStream.AddBuffer(new TimeBuffer(DateTimeOffset.Now, buffer));
		}
	}
}
