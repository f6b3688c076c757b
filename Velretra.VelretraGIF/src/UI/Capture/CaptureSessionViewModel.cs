/*
 * Drives one GIF-capture session as a state machine whose ReactiveProperty values are exposed to
 * the recorder window. StartRecording hooks the recorder's events and begins recording. Pause,
 * resume, finish and cancel each check State first, so a call in the wrong state does nothing.
 * Finishing collects the foreground window metadata, ends the recording, encodes and uploads
 * through RecordedVideoUploader, then opens and copies the URL. Every finish or cancel ends in
 * Exit, even after an error, which goes to IErrorService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Reactive.Bindings;
using Velretra.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Service;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// GIFキャプチャ: 選択された領域を録画し、終了したらエンコードしてアップロードする
    /// </summary>
    public sealed class CaptureSessionViewModel
    {
        /// <summary>
        /// Virtual-key code checked for Ctrl when finishing.
        /// </summary>
        private const int KeyCodeControl = 17;

        private readonly IScreenRecorder _screenRecorder;
        private readonly IMaxRecordingTimeService _maxRecordingTimeService;
        private readonly RecordedVideoUploader _uploader;
        private readonly IMetadataService _metadataService;
        private readonly IShellService _shellService;
        private readonly KeyStateService _keyStateService;
        private readonly IErrorService _errorService;

        /// <summary>
        /// Both start false, so a new session records no audio until the user toggles a source.
        /// </summary>
        private bool _recordSystemAudio;
        private bool _recordMicAudio;

        /// <summary>
        /// Initial state until StartRecording moves the session to Recording.
        /// </summary>
        public ReactiveProperty<CaptureSessionState> State { get; } = new ReactiveProperty<CaptureSessionState>(new CaptureSessionState.WatingForAreaSelect());
        /// <summary>
        /// Changed only through SetState; finishing sets State alone.
        /// </summary>
        public ReactiveProperty<RecordingState> RecordingState { get; } = new ReactiveProperty<RecordingState>(Capture.RecordingState.Recording);
        public ReactiveProperty<SoundLevel> SystemSoundLevel { get; } = new ReactiveProperty<SoundLevel>(SoundLevel.Disabled);
        public ReactiveProperty<SoundLevel> MicSoundLevel { get; } = new ReactiveProperty<SoundLevel>(SoundLevel.Disabled);
        public ReactiveProperty<TimeSpan> ElapsedTime { get; } = new ReactiveProperty<TimeSpan>();
        public ReactiveProperty<int> Progress { get; } = new ReactiveProperty<int>();

        public CaptureSessionViewModel(IScreenRecorder screenRecorder, IMaxRecordingTimeService maxRecordingTimeService, RecordedVideoUploader uploader, IMetadataService metadataService, IShellService shellService, KeyStateService keyStateService, IErrorService errorService)
        {
            _screenRecorder = screenRecorder;
            _maxRecordingTimeService = maxRecordingTimeService;
            _uploader = uploader;
            _metadataService = metadataService;
            _shellService = shellService;
            _keyStateService = keyStateService;
            _errorService = errorService;
        }

        public void StartRecording(CaptureArea area)
        {
            // Handlers are attached before starting, so no property change or limit event raised
            // during the start is missed.
            _screenRecorder.PropertyChanged += ScreenRecorder_PropertyChanged;
            _screenRecorder.MaxRecordingTimeExceeded += ScreenRecorder_MaxRecordingTimeExceeded;
            // The time limit is read once, at start.
            _screenRecorder.StartRecording(area, _maxRecordingTimeService.GetMaxRecordingTime(), new Dictionary<AudioSource, bool>
            {
                { AudioSource.System, _recordSystemAudio },
                { AudioSource.Mic, _recordMicAudio }
            });
            SetState(new CaptureSessionState.Recording(), Capture.RecordingState.Recording);
            UpdateSoundLevels();
        }

        public async Task PauseRecording()
        {
            if (!(State.Value is CaptureSessionState.Recording))
            {
                return;
            }
            // Pausing is a separate state while the recorder's pause is awaited.
            SetState(new CaptureSessionState.RecordingPausing(), Capture.RecordingState.Pausing);
            await _screenRecorder.PauseRecording();
            // Moves on only if nothing changed the state meanwhile; a cancel during the await
            // leaves Cancelling in place.
            if (State.Value is CaptureSessionState.RecordingPausing)
            {
                SetState(new CaptureSessionState.RecordingPaused(), Capture.RecordingState.Paused);
            }
        }

        public void ResumeRecording()
        {
            if (!(State.Value is CaptureSessionState.RecordingPaused))
            {
                return;
            }
            _screenRecorder.ResumeRecording();
            SetState(new CaptureSessionState.Recording(), Capture.RecordingState.Recording);
        }

        public async Task FinishRecording()
        {
            // Allowed only from Recording or Paused, so a second call, such as the time-limit
            // event after a manual finish, does nothing.
            if (!IsRecording())
            {
                return;
            }
            // Ctrl を押しながら終了したらブラウザで開かない
            var openBrowser = !_keyStateService.IsKeyPressed(KeyCodeControl);
            // Read before anything else changes, so the metadata describes the window in front
            // when the finish was requested.
            var metadata = _metadataService.GetForegroundWindowMetadata();
            // Set at once, so later Finish or Cancel calls return early.
            State.Value = new CaptureSessionState.RecordingFinalizing();
            try
            {
                var video = await _screenRecorder.FinishRecordingAsync();
                State.Value = new CaptureSessionState.Encoding();
                var progress = new EncodeAndUploadProgress(p => Progress.Value = p);
                // エンコードが終わったらアップロード中
                var encodeProgress = new Progress<int>(p =>
                {
                    // The Progress was created on the calling thread and posts its callbacks to
                    // that thread's synchronization context.
                    progress.EncodeProgress.Report(p);
                    // The first report of 100 switches the session to Uploading; later reports of
                    // 100 find Uploading and change nothing.
                    if (p == 100 && State.Value is CaptureSessionState.Encoding)
                    {
                        State.Value = new CaptureSessionState.Uploading();
                    }
                });
                // No cancellation token is passed, so once started the encode and upload run until
                // they complete or fail.
                var imageUrl = await _uploader.EncodeAndUpload(video, metadata, encodeProgress, progress.UploadProgress, CancellationToken.None);

                // The URL is stored in the state before the browser and clipboard steps.
                State.Value = new CaptureSessionState.WatingForFinish { ImageUrl = imageUrl, OpenBrowser = openBrowser };
                if (openBrowser)
                {
                    _shellService.OpenUrlInBrowser(imageUrl.URLForBrowser, true);
                }
                // The clipboard step runs after the browser opens; if it fails, the error is
                // reported below and Exit still follows.
                await _shellService.SetClipboardText(imageUrl.URLForClipboard);
            }
            catch (Exception e)
            {
                _errorService.NewError(e);
            }
            // Reached on success and after any error; Program shuts the app down on Exit.
            State.Value = new CaptureSessionState.Exit();
        }

        public async Task CancelRecording()
        {
            // Cancel is also accepted while a pause is in progress.
            if (!IsRecording() && !(State.Value is CaptureSessionState.RecordingPausing))
            {
                return;
            }
            SetState(new CaptureSessionState.RecordingCancelling(), Capture.RecordingState.Cancelling);
            try
            {
                await _screenRecorder.CancelRecording();
            }
            catch (Exception e)
            {
                _errorService.NewError(e);
            }
            State.Value = new CaptureSessionState.Exit();
        }

        public void ToggleSystemSound()
        {
            _recordSystemAudio = !_recordSystemAudio;
            // Only the toggled source is sent to the recorder.
            _screenRecorder.UpdateAudioRecordingState(new Dictionary<AudioSource, bool> { { AudioSource.System, _recordSystemAudio } });
            UpdateSoundLevels();
        }

        public void ToggleMicSound()
        {
            _recordMicAudio = !_recordMicAudio;
            _screenRecorder.UpdateAudioRecordingState(new Dictionary<AudioSource, bool> { { AudioSource.Mic, _recordMicAudio } });
            UpdateSoundLevels();
        }

        private bool IsRecording()
        {
            // RecordingPausing does not count, so finishing waits until the pause has completed.
            return State.Value is CaptureSessionState.Recording || State.Value is CaptureSessionState.RecordingPaused;
        }

        private void SetState(CaptureSessionState state, RecordingState recordingState)
        {
            State.Value = state;
            RecordingState.Value = recordingState;
        }

        private void UpdateSoundLevels()
        {
            SystemSoundLevel.Value = AutoRecordingSession.ToDisplayedSoundLevel(_screenRecorder.SystemSoundLevel, _recordSystemAudio);
            MicSoundLevel.Value = AutoRecordingSession.ToDisplayedSoundLevel(_screenRecorder.MicSoundLevel, _recordMicAudio);
        }

        private void ScreenRecorder_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property change refreshes both displayed sound levels.
            if (e.PropertyName == nameof(IScreenRecorder.ElapsedTime))
            {
                ElapsedTime.Value = _screenRecorder.ElapsedTime;
            }
            else
            {
                UpdateSoundLevels();
            }
        }

        /// <summary>
        /// async void because this is an event handler; FinishRecording catches failures of the
        /// finish itself.
        /// </summary>
        private async void ScreenRecorder_MaxRecordingTimeExceeded(object sender, EventArgs e)
        {
            await FinishRecording();
        }
    }
}
