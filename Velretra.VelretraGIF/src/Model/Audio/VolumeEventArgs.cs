using System;

namespace Velretra.VelretraGIF.Model.Audio
{
    public class VolumeEventArgs : EventArgs
    {
        /// <summary>
        /// The maximum volume (should be between 0.0f and 1.0f)
        /// </summary>
        public float Volume { get; private set; }

        /// <summary>
        /// Stores the volume as given; nothing here clamps it to range.
        /// </summary>
        public VolumeEventArgs(float volume)
        {
            Volume = volume;
        }
    }
}
