/*
 * Contract that the capture session drives: StartRecording takes an area, a time limit and
 * per-source audio flags, and pause, resume, finish or cancel follow. Elapsed time and sound
 * levels are reported through PropertyChanged, and MaxRecordingTimeExceeded signals that the limit
 * was reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Audio;

namespace Velretra.VelretraGIF.Model.Capture
{
    public interface IScreenRecorder : INotifyPropertyChanged
    {
        event EventHandler<EventArgs> MaxRecordingTimeExceeded;
        TimeSpan ElapsedTime { get; }
        SoundLevel SystemSoundLevel { get; }
        SoundLevel MicSoundLevel { get; }
        bool IsRecording { get; }
        void StartRecording(CaptureArea area, TimeSpan maxRecordingTime, Dictionary<AudioSource, bool> recordAudioSources);
        Task PauseRecording();
        void ResumeRecording();
        Task<RecordedVideo> FinishRecordingAsync();
        Task CancelRecording();
        void UpdateAudioRecordingState(Dictionary<AudioSource, bool> audioRecordingStates);
    }
}
