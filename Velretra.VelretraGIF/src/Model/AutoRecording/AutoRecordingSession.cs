/*
 * Runs one instant replay at a time. RecordOnce starts a recorder limited to 7 seconds on the free
 * tier, or to the Teams max recording time setting otherwise. It then awaits a
 * TaskCompletionSource that FinishRecording completes or Dispose cancels. After finishing, it
 * stops the recorder and encodes and uploads the result through RecordedVideoUploader, using the
 * foreground window metadata captured by FinishRecording. ReactiveProperties expose the status,
 * progress and displayed sound levels, and the toggles change audio capture while recording. The
 * per-replay fields are reset on every RecordOnce call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Reactive.Bindings;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.Model;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    /// <summary>
    /// インスタントリプレイ: 最後の一定時間だけを残して録画し続け、終了したらエンコードしてアップロードする
    /// </summary>
    public sealed class AutoRecordingSession : IDisposable
    {
        public enum RecordingStatus
        {
            Recording,
            EncodingAndUploading
        }

        private static readonly TimeSpan FreeFeatureDuration = TimeSpan.FromSeconds(7);

        private readonly AutoRecorderFactory _autoRecorderFactory;
        private readonly ISettingStore _settingStore;
        private readonly RecordedVideoUploader _uploader;
        private readonly IMetadataService _metadataService;
        private readonly IErrorCollectService _errorCollectService;
        private readonly bool _isTeams;

        private IScreenRecorder _recorder;
        private TaskCompletionSource<bool> _finishSource;
        /// <summary>
        /// Initialized here so that CancelCurrentRecording and Dispose work before the first
        /// RecordOnce.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private UploadMetadata _metadata;
        private bool _recordSystemAudio;
        private bool _recordMicAudio;

        public ReactiveProperty<RecordingStatus> Status { get; } = new ReactiveProperty<RecordingStatus>(RecordingStatus.Recording);
        public ReactiveProperty<int> Progress { get; } = new ReactiveProperty<int>();
        public ReactiveProperty<SoundLevel> SystemSoundLevel { get; } = new ReactiveProperty<SoundLevel>(SoundLevel.Disabled);
        public ReactiveProperty<SoundLevel> MicSoundLevel { get; } = new ReactiveProperty<SoundLevel>(SoundLevel.Disabled);

        public AutoRecordingSession(AutoRecorderFactory autoRecorderFactory, ISettingStore settingStore, IVideoEncoder videoEncoder, IAudioEncoder audioEncoder, IApiClient apiClient, IMetadataService metadataService, IErrorCollectService errorCollectService, bool isTeams)
        {
            _autoRecorderFactory = autoRecorderFactory;
            _settingStore = settingStore;
            _uploader = new RecordedVideoUploader(videoEncoder, audioEncoder, apiClient, settingStore);
            _metadataService = metadataService;
            _errorCollectService = errorCollectService;
            _isTeams = isTeams;
        }

        /// <summary>
        /// FinishRecording が呼ばれるまで録画し、最後の一定時間をアップロードしてURLを返す。キャンセルされたら TaskCanceledException
        /// </summary>
        public async Task<ImageURL> RecordOnce(CaptureArea area, InstantReplayAvailability availability)
        {
            // Teams builds and FullFeature availability use the configured maximum. Every other
            // case keeps the last 7 seconds.
            var limitDuration = _isTeams || availability == InstantReplayAvailability.FullFeature
                ? new TeamsMaxRecordingTimeService(_settingStore).GetMaxRecordingTime()
                : FreeFeatureDuration;
            // A fresh token and finish source per call keep a cancel or finish from an earlier
            // replay from reaching this one.
            _cancellationTokenSource = new CancellationTokenSource();
            _finishSource = new TaskCompletionSource<bool>();
            // Comparing with true makes an unset setting (null) mean off. The microphone always
            // starts off.
            _recordSystemAudio = _settingStore.LoadReplayRecordSystemAudio() == true;
            _recordMicAudio = false;

            var recorder = _autoRecorderFactory.Create(limitDuration);
            // Any recorder property change refreshes the displayed sound levels.
            recorder.PropertyChanged += (s, e) => UpdateSoundLevels();
            _recorder = recorder;
            recorder.StartRecording(area, TimeSpan.MaxValue, new Dictionary<AudioSource, bool>
            {
                { AudioSource.System, _recordSystemAudio },
                { AudioSource.Mic, _recordMicAudio }
            });
            UpdateSoundLevels();

            try
            {
                try
                {
                    await _finishSource.Task;
                }
                catch (TaskCanceledException)
                {
                    try
                    {
                        await recorder.CancelRecording();
                    }
                    catch (Exception e)
                    {
                        await _errorCollectService.SendExceptionAsync(e);
                    }
                    throw;
                }

                // Setting the status first lets CancelCurrentRecording take effect from here on.
                Status.Value = RecordingStatus.EncodingAndUploading;
                var progress = new ReplayProgress(p => Progress.Value = p);
                var video = await recorder.FinishRecordingAsync();
                // Finalizing counts as complete once FinishRecordingAsync returns.
                progress.FinalizingProgress.Report(100);
                // _metadata was set by FinishRecording before it completed the finish source.
                return await _uploader.EncodeAndUpload(video, _metadata, progress.EncodeProgress, progress.UploadProgress, _cancellationTokenSource.Token);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, returning the UI state to
                // Recording with zero progress.
                _recorder = null;
                Status.Value = RecordingStatus.Recording;
                Progress.Value = 0;
            }
        }

        public void FinishRecording()
        {
            // Metadata is captured before the source is completed, so RecordOnce reads it. With no
            // replay started, only the metadata lookup runs, and after a finished replay
            // TrySetResult does nothing.
            _metadata = _metadataService.GetForegroundWindowMetadata();
            _finishSource?.TrySetResult(true);
        }

        public void CancelCurrentRecording()
        {
            // Only the encode and upload stage can be cancelled. A call while recording is
            // ignored.
            if (Status.Value == RecordingStatus.EncodingAndUploading)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        public void ToggleSystemSound()
        {
            _recordSystemAudio = !_recordSystemAudio;
            // Only the changed source is passed. Between replays the flag still flips, but
            // RecordOnce resets both flags.
            _recorder?.UpdateAudioRecordingState(new Dictionary<AudioSource, bool> { { AudioSource.System, _recordSystemAudio } });
            UpdateSoundLevels();
        }

        public void ToggleMicSound()
        {
            _recordMicAudio = !_recordMicAudio;
            _recorder?.UpdateAudioRecordingState(new Dictionary<AudioSource, bool> { { AudioSource.Mic, _recordMicAudio } });
            UpdateSoundLevels();
        }

        private void UpdateSoundLevels()
        {
            // A local copy is used because RecordOnce's finally can clear _recorder from another
            // flow.
            var recorder = _recorder;
            if (recorder == null)
            {
                return;
            }
            SystemSoundLevel.Value = ToDisplayedSoundLevel(recorder.SystemSoundLevel, _recordSystemAudio);
            MicSoundLevel.Value = ToDisplayedSoundLevel(recorder.MicSoundLevel, _recordMicAudio);
        }

        internal static SoundLevel ToDisplayedSoundLevel(SoundLevel level, bool isRecorded)
        {
            // A source not being recorded shows Disabled unless its level is Unavailable, which
            // shows through. A recorded source shows its real level.
            return isRecorded || level == SoundLevel.Unavailable ? level : SoundLevel.Disabled;
        }

        public void Dispose()
        {
            // Cancels any running upload and the pending finish wait, so a replay still recording
            // ends with TaskCanceledException.
            _cancellationTokenSource.Cancel();
            _finishSource?.TrySetCanceled();
        }
    }
}
