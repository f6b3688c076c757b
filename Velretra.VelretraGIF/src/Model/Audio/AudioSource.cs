/*
 * Tags an audio buffer stream with which source it holds.
 */
namespace Velretra.VelretraGIF.Model.Audio {
    public enum AudioSource {
        System,
        Mic,
    }
}
