/*
 * A byte buffer tagged with its capture time, which the duration-limited streams use for trimming.
 */
using Velretra.VelretraGIF.Model.Capture;
using System;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
	public class TimeBuffer : Buffer
	{
		public DateTimeOffset Timestamp { get; private set; }

		public TimeBuffer(DateTimeOffset timestamp, byte[] data) : base(data)
		{
			Timestamp = timestamp;
		}
	}
}
