/*
 * Keeps a sliding window of timestamped buffers spanning no more than a set duration up to the
 * newest one, and reads them back in order through a cursor.
 */
using Velretra.VelretraGIF.Model.Capture;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
	public class LimitedDurationBufferStream<T> : IBufferStream<T>, IDisposable where T : TimeBuffer
	{
		private readonly List<T> _buffers = new List<T>();

		public long Position { get; set; }
		public long BufferCount { get { return _buffers.Count; } }
		/// <summary>
		/// True while Position points at an existing entry, so an empty stream yields false.
		/// </summary>
		public bool HasNextBuffer { get { return Position <= BufferCount - 1; } }
		public TimeSpan LimitDuration { get; private set; }

		public TimeSpan ElapsedTime
		{
			get
			{
				if (_buffers.Count <= 1)
				{
					return TimeSpan.Zero;
				}
				return _buffers.Last().Timestamp - _buffers.First().Timestamp;
			}
		}

		public LimitedDurationBufferStream(TimeSpan limitDuration)
		{
			LimitDuration = limitDuration;
		}

		public void Dispose()
		{
			Reset();
		}

		public void AddBuffer(T buffer)
		{
			_buffers.Add(buffer);

			// Drops the oldest entries until the window fits: with a 10 s limit and stamps 0–11 s,
			// adding 11 s removes 0 s, then the 1–11 s span of 10 s stops the loop.
			while (_buffers.Count > 1 && ElapsedTime > LimitDuration)
			{
				_buffers.RemoveAt(0);
			}
		}

		public T GetNextBuffer()
		{
			if (!HasNextBuffer)
			{
				throw new InvalidOperationException("There are no more buffers");
			}

			var buffer = _buffers[(int)Position];
			Position++;
			return buffer;
		}

		public void Reset()
		{
			_buffers.Clear();
			Position = 0;
		}
	}
}
