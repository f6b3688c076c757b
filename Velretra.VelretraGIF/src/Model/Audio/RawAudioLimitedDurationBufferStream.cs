/*
 * Audio buffer stream built on LimitedDurationBufferStream with the given limitDuration, which
 * also carries the wave format and audio source passed to it, matching the factory signature the
 * recorders use.
 */
using System;

using NAudio.Wave;

using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model.Audio
{
    public class RawAudioLimitedDurationBufferStream : LimitedDurationBufferStream<TimeBuffer>, IAudioBufferStream
    {
        public WaveFormat WaveFormat { get; private set; }

        public AudioSource AudioSource { get; private set; }

        public RawAudioLimitedDurationBufferStream(TimeSpan limitDuration, WaveFormat waveFormat, AudioSource audioSource) : base(limitDuration)
        {
            WaveFormat = waveFormat;

            AudioSource = audioSource;
        }
    }
}
