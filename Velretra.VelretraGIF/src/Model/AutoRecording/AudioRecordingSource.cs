/*
 * Lists the audio choices for an automatic recording: none, default, both, or one source.
 */
using Velretra.VelretraGIF.Model.Audio;

namespace Velretra.VelretraGIF.Model.AutoRecording {
    /// <summary>
    /// 動画に録音する音を指定する
    /// </summary>
    public enum AudioRecordingSource {
        None,
        Default,
        Both,
        SystemAudio,
        MicAudio
    }
}
