/*
 * Re-encodes an audio file from one path to another at a requested bit rate, asynchronously and
 * with cancellation.
 */
using Velretra.VelretraGIF.Model.Audio;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture {
    public interface IAudioEncoder {
        Task Encode(string inputFilePath, string outputFilePath, int bitRate, CancellationToken cancellationToken);
    }
}
