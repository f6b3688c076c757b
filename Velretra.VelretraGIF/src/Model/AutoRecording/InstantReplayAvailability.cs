/*
 * Marks whether instant replay runs at full or free feature level.
 */
namespace Velretra.VelretraGIF.Model.AutoRecording {
    /// <summary>
    /// 動画の最大長
    /// </summary>
    public enum InstantReplayAvailability {
        FullFeature,
        FreeFeature
    }
}
