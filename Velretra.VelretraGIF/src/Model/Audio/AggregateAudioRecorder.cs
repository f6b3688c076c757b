/*
 * Makes a list of audio recorders act as one recorder by passing each command to all of them.
 * StopRecording stops them all concurrently and gathers their buffer streams, and disposal
 * releases every recorder that was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Audio
{
    public class AggregateAudioRecorder : IDisposable
    {
        private readonly List<IAudioRecorder> _audioRecorders = new List<IAudioRecorder>();

        public bool IsRecordingAny => _audioRecorders.Any(ar => ar.IsRecording);

        public void AddAudioRecorder(IAudioRecorder audioRecorder) => _audioRecorders.Add(audioRecorder);

        public void ClearAllAudioRecorders()
        {
            // Each recorder is disposed before the list is emptied, so later commands reach no
            // recorder and StopRecording returns an empty list.
            _audioRecorders.ForEach(ar => ar.Dispose());
            _audioRecorders.Clear();
        }

        public void Dispose() => ClearAllAudioRecorders();

        public void StartRecording() => _audioRecorders.ForEach(ar => ar.StartRecording());

        public void PauseRecording() => _audioRecorders.ForEach(ar => ar.PauseRecording());

        public void ResumeRecording() => _audioRecorders.ForEach(ar => ar.ResumeRecording());

        public async Task<List<IAudioBufferStream>> StopRecording() =>
            (await Task.WhenAll(_audioRecorders.Select(ar => ar.StopRecording()))).ToList();

        public void SetMuted(AudioSource source, bool isMuted)
        {
            foreach (var ar in _audioRecorders)
            {
                // Only an AudioRecorder follows the System source and only a MicRecorder follows
                // Mic; recorders of any other type keep their mute state.
                if (ar is AudioRecorder && (source == AudioSource.System))
                    ar.SetMuted(isMuted);
                else if (ar is MicRecorder && (source == AudioSource.Mic))
                    ar.SetMuted(isMuted);
            }
        }
    }
}
