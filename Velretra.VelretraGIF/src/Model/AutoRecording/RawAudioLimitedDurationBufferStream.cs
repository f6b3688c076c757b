/*
 * An audio buffer window that also carries the wave format of its raw bytes, which is needed to
 * decode them later.
 */
using NAudio.Wave;
using System;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
	public class RawAudioLimitedDurationBufferStream : LimitedDurationBufferStream<TimeBuffer>
	{
		public WaveFormat WaveFormat { get; private set; }

		public RawAudioLimitedDurationBufferStream(TimeSpan limitDuration, WaveFormat waveFormat) : base(limitDuration)
		{
			WaveFormat = waveFormat;
		}
	}
}
