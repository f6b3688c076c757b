/*
 * Adds the NAudio wave format and source tag needed to read a stream's TimeBuffers.
 */
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio {
    public interface IAudioBufferStream : IBufferStream<TimeBuffer> {
        WaveFormat WaveFormat { get; }
        AudioSource AudioSource { get; }
    }
}
