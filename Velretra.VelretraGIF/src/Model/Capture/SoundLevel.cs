/*
 * Four states an audio source's level can take: Disabled, Unavailable, Low or High.
 */
namespace Velretra.VelretraGIF.Model.Capture
{
    public enum SoundLevel
    {
        Disabled,
        Unavailable,
        Low,
        High
    }
}
