/*
 * UI capture states, a different type from the audio model's RecordingState.
 */
namespace Velretra.VelretraGIF.UI.Capture {
    public enum RecordingState {
        Recording,
        Pausing,
        Paused,
        Cancelling
    }
}
