/*
 * Converts an audio file to MP3 by running the LAME executable expected beside the assembly. The
 * bit rate and both paths go on its command line, and the call awaits the process's exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.Base.Utils;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class Mp3Encoder : IAudioEncoder
    {
        private readonly IPathProvider _pathProvider;

        public Mp3Encoder(IPathProvider pathProvider)
        {
            _pathProvider = pathProvider;
        }

        public async Task Encode(string inputFilePath, string outputFilePath, int bitRate,
            CancellationToken cancellationToken)
        {
            // http://lame.sourceforge.net/using.php
            var lameFilePath = Path.Combine(_pathProvider.GetAssemblyContainingDirectory(), "lame.exe");
            // Fails early with a specific exception when the executable is missing, before any
            // process starts.
            if (!File.Exists(lameFilePath))
            {
                throw new RequiredFileNotFoundException(lameFilePath);
            }
            using (var process = new Process())
            {
                process.StartInfo.FileName = lameFilePath;
                // Quoting keeps paths with spaces as single arguments, and bitRate goes to LAME's
                // -b option.
                process.StartInfo.Arguments = $"-b {bitRate} \"{inputFilePath}\" \"{outputFilePath}\"";
                process.StartInfo.CreateNoWindow = true;
                // With UseShellExecute false, the executable is launched directly and
                // CreateNoWindow takes effect.
                process.StartInfo.UseShellExecute = false;
                process.Start();
                await process.WaitForExitAsync(cancellationToken: cancellationToken);

                if (process.ExitCode != 0)
                {
                    throw new Exception("LAME exit with non-zero exit code. exit code = " + process.ExitCode);
                }
            }
        }
    }
}
