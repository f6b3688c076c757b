/*
 * Collects screen frames as timestamped JPEG buffers and, on finish, writes them into a Motion
 * JPEG AVI plus one WAV per audio stream in temporary files. StartWriting attaches and empties a
 * buffer stream, and AddFrameAsync encodes one frame at a time on a worker task. FinishWriting or
 * CancelWriting stop new frames, wait for the pending one and clear the state. The first frame of
 * each recording fixes the frame size, and RecordingInfo returns the derived frame rate and the
 * file paths.
 */
using Velretra.Base;
using Velretra.VelretraGIF.Model.AutoRecording;
using SharpAvi;
using SharpAvi.Output;
using System;
using System.Collections.Generic;
using Velretra.VelretraGIF.Model.Audio;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
	public class MotionJpegWriter : IDisposable
	{
		public class RecordingInfo
		{
			public double Fps { get; set; }
			public TimeSpan ElapsedTime { get; set; }
			public string VideoPath { get; set; }
			public string SystemAudioPath { get; set; }
			public string MicAudioPath { get; set; }
		}
		
		private readonly IPathProvider _pathProvider;
		private volatile IBufferStream<TimeBuffer> _bufferStream;
		private volatile bool _writing;
		private volatile bool _addingFrame;
		/// <summary>
		/// Set to false once finishing or cancelling begins, so late AddFrameAsync calls return
		/// quietly instead of touching a stream that is about to be cleared.
		/// </summary>
		private volatile bool _canAddFrame;
		private volatile int _videoWidth;
		private volatile int _videoHeight;
		/// <summary>
		/// The last frame-encoding task, which finishing and cancelling await so that no frame is
		/// added while the stream is read or reset.
		/// </summary>
		private Task _addFrameTask;

		public MotionJpegWriter(IPathProvider pathProvider)
		{
			_pathProvider = pathProvider;
			_writing = false;
			_addingFrame = false;
			_canAddFrame = false;
			_videoWidth = 0;
			_videoHeight = 0;
			_addFrameTask = Task.FromResult(false);
		}

		#region IDisposable Support

		private bool disposedValue = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					ResetStates();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		#endregion

		public void StartWriting(IBufferStream<TimeBuffer> bufferStream)
		{
			if (_writing)
			{
				throw new InvalidOperationException("Currently writing");
			}
			
			_writing = true;
			_canAddFrame = true;
			_bufferStream = bufferStream;
			_bufferStream.Reset();
		}

		public async Task AddFrameAsync(System.Drawing.Bitmap frame)
		{
			if (!_writing)
			{
				throw new InvalidOperationException("Writing is not started");
			}
			if (_addingFrame)
			{
				throw new InvalidOperationException("Adding frame");
			}
			if (!_canAddFrame)
			{
				return;
			}

			_addingFrame = true;

			var timestamp = DateTimeOffset.Now;
			_addFrameTask = Task.Run(() =>
			{
				using (var ms = new MemoryStream())
				{
					// A zero size means this recording has no frame yet, so the first frame fixes
					// the video dimensions.
					if (_videoWidth == 0 || _videoHeight == 0)
					{
						_videoWidth = frame.Width;
						_videoHeight = frame.Height;
					}
					if (_videoWidth != frame.Width || _videoHeight != frame.Height)
					{
						throw new ArgumentException("Size of frame does not match");
					}
					frame.Save(ms, ImageFormat.Jpeg);
					var timeBuffer = new TimeBuffer(timestamp, ms.ToArray());
					_bufferStream.AddBuffer(timeBuffer);
				}
			});
			try
			{
				await _addFrameTask;
			}
			catch (Exception)
			{
				// Replaced with a completed task so that a later await in FinishWriting or
				// CancelWriting does not rethrow this failure.
				_addFrameTask = Task.FromResult(false);
				throw;
			}
			finally
			{
				_addingFrame = false;
			}
		}

		public async Task<RecordingInfo> FinishWriting(TimeSpan elapsedTime, List<IAudioBufferStream> audioBufferStreams, IProgress<int> progress = null)
		{
			if (!_writing)
			{
				throw new InvalidOperationException("Writing is not started");
			}

			_canAddFrame = false;

			// The frame rate is the number of frames held divided by the real elapsed time; for
			// example, 150 frames over 10 s gives 15 fps.
			double fps = _bufferStream.BufferCount / elapsedTime.TotalSeconds;

			await _addFrameTask;

			var tempVideoFilePath = _pathProvider.GetTempFilePath("avi");
			var tempAudioFilePaths = new Dictionary<AudioSource, string>();
			await Task.Run(() =>
			{
				using (var aviWriter = new AviWriter(tempVideoFilePath) { FramesPerSecond = (decimal)fps })
				{
					var stream = aviWriter.AddVideoStream(_videoWidth, _videoHeight, BitsPerPixel.Bpp32);
					stream.Codec = KnownFourCCs.Codecs.MotionJpeg;

					while (_bufferStream.HasNextBuffer)
					{
						var timeBuffer = _bufferStream.GetNextBuffer();
						// Each JPEG is written as a keyframe, because Motion JPEG frames are
						// encoded independently.
						stream.WriteFrame(true, timeBuffer.Data, 0, timeBuffer.Data.Length);
					}

					progress?.Report(50);

					foreach (var audioBufferStream in audioBufferStreams)
					{
						var tempAudioFilePath = _pathProvider.GetTempFilePath("wav");
						// A second stream with the same source overwrites the earlier path, so
						// only the last one is reported.
						tempAudioFilePaths[audioBufferStream.AudioSource] = tempAudioFilePath;
						using (var ms = new MemoryStream())
						{
							while (audioBufferStream.HasNextBuffer)
							{
								var buffer = audioBufferStream.GetNextBuffer();
								ms.Write(buffer.Data, 0, buffer.Data.Length);
							}

							var converter = new ChannelConverter();
							var provider = converter.CreateStereoWaveProvider(ms, audioBufferStream.WaveFormat);

							// Copies in chunks of 1000 sample frames; if BlockAlign is 4, as in
							// 16-bit stereo, each read is 4000 bytes.
							var readFrameSize = provider.WaveFormat.BlockAlign * 1000;
							var frame = new byte[readFrameSize];
							using (var writer = new NAudio.Wave.WaveFileWriter(tempAudioFilePath, provider.WaveFormat))
							{
								int nbyte;
								while ((nbyte = provider.Read(frame, 0, readFrameSize)) > 0)
								{
									writer.Write(frame, 0, nbyte);
								}
							}
						}
					}

					progress?.Report(100);
				}
			});

			// Clearing the size lets the next recording take its dimensions from its own first
			// frame.
			ResetStates();
			_writing = false;

			return new RecordingInfo
			{
				Fps = fps,
				ElapsedTime = elapsedTime,
				VideoPath = tempVideoFilePath,
				SystemAudioPath = tempAudioFilePaths.TryGetValue(AudioSource.System, out var systemAudioPath) ? systemAudioPath : null,
				MicAudioPath = tempAudioFilePaths.TryGetValue(AudioSource.Mic, out var micAudioPath) ? micAudioPath : null
			};
		}

		public async Task CancelWriting()
		{
			if (!_writing)
			{
				return;
			}

			_canAddFrame = false;

			await _addFrameTask;

			ResetStates();
			_writing = false;
		}

		private void ResetStates()
		{
			_bufferStream = null;
			_videoWidth = 0;
			_videoHeight = 0;
		}
	}
}
