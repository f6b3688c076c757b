/*
 * Fixed strings and images for the app: the Instant Replay prompt about recording PC sound, and
 * the watermark image.
 */
using System.Drawing;
using System.Reflection;

namespace Velretra.VelretraGIF.Properties
{
    internal static class Resources
    {
        internal static string ReplayRecordAudioConfirmation => "Do you want Instant Replay to record the sound of your PC too?\r\n(You can change this later with ReplayRecordSystemAudio in the settings file.)";

        /// <summary>
        /// Each read builds a new Bitmap from the embedded PNG stream, so every caller gets its own
        /// instance.
        /// </summary>
        internal static Bitmap Watermark => new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Velretra.VelretraGIF.Resources.Watermark.png"));
    }
}
