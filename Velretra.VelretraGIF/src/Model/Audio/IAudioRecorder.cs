/*
 * Declares the audio model's recorder states and a disposable recorder contract: start, pause,
 * resume and mute control a session, and StopRecording asynchronously returns the captured audio
 * stream.
 */
using Velretra.VelretraGIF.Model.AutoRecording;
using NAudio.Wave;
using System;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Audio {
    public enum RecordingState {
        Initializing,
        Stopped,
        Recording,
        Paused,
        Unavailable
    }

    public interface IAudioRecorder : IDisposable {
        bool IsRecording { get; }
        void StartRecording();
        void PauseRecording();
        void ResumeRecording();
        void SetMuted(bool isMuted);
        Task<IAudioBufferStream> StopRecording();
    }
}
