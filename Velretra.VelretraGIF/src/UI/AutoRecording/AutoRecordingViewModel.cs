/*
 * Drives the auto recording window. It starts the finish shortcut and a control message channel,
 * asks once whether to record system audio and checks replay availability. It then runs a loop
 * that records, uploads and hands out the resulting URL until disposed. Window state comes from
 * IsInitialized, IsStopping and the session status, which are combined into CurrentStatus, and the
 * visibility flags follow from that. The view supplies ICallback and must set it before
 * Initialize. Dispose ends the loop after its current round and releases the session, shortcut and
 * channel.
 */
using Velretra.Base.Setting.Store;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Service;
using Velretra.Messaging;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
	public sealed class AutoRecordingViewModel : IDisposable
	{
		/// <summary>
		/// Embedded sounds: stop plays when recording is finished, upload plays after a round
		/// succeeds, and the pause sound rejects a finish press during upload.
		/// </summary>
		private const string SoundResourceNameStop = "Velretra.VelretraGIF.Resources.stop.wav";
		private const string SoundResourceNameUploaded = "Velretra.VelretraGIF.Resources.upload.wav";
		private const string SoundResourceNameUnaccepted = "Velretra.VelretraGIF.Resources.pause.wav";

		/// <summary>
		/// Implemented by the window. The view model calls it for the capture area of each round,
		/// for a topmost request and to close after a failed start.
		/// </summary>
		public interface ICallback
		{
			CaptureArea GetMainDisplayArea();

			void MakeTopMost();

			void CloseWindow();
		}

		/// <summary>
		/// The window states produced by CurrentStatus.
		/// </summary>
		public enum Status
		{
			Initializing,
			Recording,
			Uploading,
			Stopping
		}

		private readonly AutoRecordingSession _autoRecordingSession;
		private readonly IShellService _shellService;
		private readonly ISettingStore _settingStore;
		private readonly AutoRecordingShortcutKeyManager _shortcutKeyManager;
		private readonly IWindowMessageServiceFactory _windowMessageServiceFactory;
		private readonly SoundPlayService _soundPlayService;
		private readonly InstantReplayAvailabilityChecker _instantReplayAvailabilityChecker;
		private readonly ErrorDisplayer _errorDisplayer;
		private readonly IErrorCollectService _errorCollectService;

		private readonly CompositeDisposable _disposables = new CompositeDisposable();

		/// <summary>
		/// Set by Dispose and checked at the top of every RecordLoop round, so a round that is
		/// already running finishes first.
		/// </summary>
		private bool _isDisposed = false;
		/// <summary>
		/// Holds the record loop that Initialize starts without awaiting.
		/// </summary>
		private Task _loopTask;
		private IWindowMessageService _windowMessageService;

		public ReactiveProperty<string> WindowTitle { get; } = new ReactiveProperty<string>();

		public ReactiveProperty<bool> IsStopping { get; } = new ReactiveProperty<bool>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactiveProperty<bool> IsInitialized { get; } = new ReactiveProperty<bool>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

		public AutoRecordingViewModel(AutoRecordingSession autoRecordingSession, IShellService shellService, ISettingStore settingStore, AutoRecordingShortcutKeyManager shortcutKeyManager, IWindowMessageServiceFactory windowMessageServiceFactory, SoundPlayService soundPlayService, InstantReplayAvailabilityChecker instantReplayAvailabilityChecker, ErrorDisplayer errorDisplayer, IErrorCollectService errorCollectService)
		{
			_autoRecordingSession = autoRecordingSession;
			_shellService = shellService;
			_settingStore = settingStore;
			_shortcutKeyManager = shortcutKeyManager;
			_windowMessageServiceFactory = windowMessageServiceFactory;
			_soundPlayService = soundPlayService;
			_instantReplayAvailabilityChecker = instantReplayAvailabilityChecker;
			_errorDisplayer = errorDisplayer;
			_errorCollectService = errorCollectService;
		}

		public ICallback Callback { get; set; }

		public ReactiveProperty<int> Progress => _autoRecordingSession.Progress;

		/// <summary>
		/// Combines the three sources by priority: stopping wins, then not yet initialized, then a
		/// session that is recording. Any other session status counts as uploading. For example,
		/// initialized, not stopping and a session in EncodingAndUploading gives Uploading. Because
		/// the property is expression-bodied, each read builds a new derived property, which stays
		/// in _disposables until Dispose.
		/// </summary>
		public ReactiveProperty<Status> CurrentStatus => IsInitialized.CombineLatest(IsStopping, _autoRecordingSession.Status,
				(isInitialized, isStopping, sessionStatus) =>
				{
					if (isStopping)
					{
						return Status.Stopping;
					}
					if (!isInitialized)
					{
						return Status.Initializing;
					}
					if (sessionStatus == AutoRecordingSession.RecordingStatus.Recording)
					{
						return Status.Recording;
					}
					return Status.Uploading;
				}
			)
			.ToReactiveProperty(Status.Initializing, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
			.AddTo(_disposables);

		/// <summary>
		/// True only in Uploading. The progress, cancel and uploading-status flags reuse it, and
		/// the finish button and shortcut text use its negation, so those show in every other
		/// state, Initializing included.
		/// </summary>
		private ReactiveProperty<bool> IsEncodingAndUploading => CurrentStatus.Select(x => x == Status.Uploading).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		public ReactiveProperty<bool> IsRecordingStatusVisible => CurrentStatus.Select(x => x == Status.Recording).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		public ReactiveProperty<bool> IsInitializingStatusVisible => CurrentStatus.Select(x => x == Status.Initializing).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		public ReactiveProperty<bool> IsUploadingStatusVisible => IsEncodingAndUploading;

		public ReactiveProperty<bool> IsProgressVisible => IsEncodingAndUploading;

		public ReactiveProperty<bool> IsCancelButtonVisible => IsEncodingAndUploading;

		public ReactiveProperty<bool> IsFinishButtonVisible => IsEncodingAndUploading.Select(x => !x).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		public ReactiveProperty<bool> IsShortcutKeyTextVisible => IsEncodingAndUploading.Select(x => !x).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		/// <summary>
		/// A disabled shortcut shows as empty text. A key loaded again by ReloadSettings flows
		/// through ShortcutKeyFinish.
		/// </summary>
		public ReactiveProperty<string> ShortcutKeyName => _shortcutKeyManager.ShortcutKeyFinish.Select(x => x.IsDisabled ? "" : x.ToString()).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		public ReactiveProperty<SoundLevel> SystemSoundLevel => _autoRecordingSession.SystemSoundLevel;
		public ReactiveProperty<SoundLevel> MicSoundLevel => _autoRecordingSession.MicSoundLevel;

		/// <summary>
		/// The sound toggles are enabled only while recording.
		/// </summary>
		public ReactiveProperty<bool> IsSystemSoundIconEnabled => CurrentStatus.Select(x => x == Status.Recording).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);
		public ReactiveProperty<bool> IsMicSoundIconEnabled => CurrentStatus.Select(x => x == Status.Recording).ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(_disposables);

		public event EventHandler NotifyUploadStartIfNotActive;
		public event EventHandler NotifyUploadCompleteIfNotActive;

		/// <summary>
		/// The control message handler is detached before its service is disposed. The session and
		/// every derived property registered in _disposables are released after the shortcut stops.
		/// </summary>
		public void Dispose()
		{
			_isDisposed = true;
			if (_windowMessageService != null)
			{
				_windowMessageService.ControlMessageReceived -= WindowMessageServiceOnControlMessageReceived;
				_windowMessageService.Dispose();
			}
			_shortcutKeyManager.Stop();
			_autoRecordingSession.Dispose();
			_disposables.Dispose();
		}

		public async Task Initialize()
		{
			WindowTitle.Value = "Velretra Replay";
			// The handler is attached before the key manager starts, so presses from the first
			// moment reach it.
			_shortcutKeyManager.OnFinishShortcutPressed += ShortcutKeyManager_OnFinishShortcutPressed;
			_shortcutKeyManager.Start();
			_windowMessageService = _windowMessageServiceFactory.Create(MessagingConstants.ServiceNameForVelretraGif);
			_windowMessageService.ControlMessageReceived += WindowMessageServiceOnControlMessageReceived;

			// ユーザが手動で設定した設定ファイルで、システム音の取り込みの有無を設定している可能性がある
			var recordSystemSetting = _settingStore.LoadReplayRecordSystemAudio();
			// The question is asked only when no value is stored, and the answer is saved so later
			// starts skip it.
			if (!recordSystemSetting.HasValue)
			{
				var answer = MessageBox.Show(Properties.Resources.ReplayRecordAudioConfirmation, "Velretra Replay", MessageBoxButton.YesNo);
				_settingStore.StoreReplayRecordSystemAudio(answer==MessageBoxResult.Yes);
			}

			try
			{
				// The availability check is awaited, but the loop it feeds is only started.
				// IsInitialized turns true right after that, which moves CurrentStatus out of
				// Initializing.
				_loopTask = RecordLoop(await _instantReplayAvailabilityChecker.CheckAvailability());
				IsInitialized.Value = true;
			}
			catch (Exception ex)
			{
				// If the check fails, IsInitialized stays false, an error is shown and the window
				// closes, so no recording round runs.
				Console.WriteLine($"Failed to check InstantReplay availability : {ex}");
				MessageBox.Show(Multilingual.Search(Multilingual.Key.ErrorProxy), "Velretra Replay", MessageBoxButton.OK);
				Callback.CloseWindow();
			}
		}

		private void WindowMessageServiceOnControlMessageReceived(object sender, ControlMessage controlMessage)
		{
			// ReloadSettings reloads the shortcut and MakeTopMost asks the window to come forward.
			// Any other message type is ignored.
			if (controlMessage.MessageType == ControlMessageType.ReloadSettings)
			{
				_shortcutKeyManager.ReloadSettings();
				return;
			}

			if (controlMessage.MessageType == ControlMessageType.MakeTopMost)
			{
				Callback.MakeTopMost();
			}
		}

		private async void ShortcutKeyManager_OnFinishShortcutPressed(object sender, EventArgs eventArgs)
		{
			// A finish press during encoding and uploading only plays the pause sound. It calls
			// the sound service directly rather than PlaySoundIfNeededAsync, so it plays even when
			// sounds are turned off.
			if (_autoRecordingSession.Status.Value == AutoRecordingSession.RecordingStatus.EncodingAndUploading)
			{
				await _soundPlayService.PlaySoundAsync(SoundResourceNameUnaccepted);
			}
			else
			{
				FinishRecording();
			}
		}

		/// <summary>
		/// Called from the shortcut or from the view. It ends the session's recording, raises
		/// NotifyUploadStartIfNotActive and then plays the stop sound if sounds are on.
		/// </summary>
		public async void FinishRecording()
		{
			_autoRecordingSession.FinishRecording();

			NotifyUploadStartIfNotActive?.Invoke(this, EventArgs.Empty);
			await PlaySoundIfNeededAsync(SoundResourceNameStop);
		}

		public void CancelUploading()
		{
			_autoRecordingSession.CancelCurrentRecording();
		}

		private async Task RecordLoop(InstantReplayAvailability availability)
		{
			while (!_isDisposed)
			{
				// The capture area is fetched again each round, so a display change takes effect
				// at the next recording.
				var captureArea = Callback.GetMainDisplayArea();
				try
				{
					// Whether an ID exists is read before the round, not after the upload.
					var hasDeviceId = HasDeviceId();
					var imageUrl = await _autoRecordingSession.RecordOnce(captureArea, availability);
					await PlaySoundIfNeededAsync(SoundResourceNameUploaded);
					NotifyUploadCompleteIfNotActive?.Invoke(this, EventArgs.Empty);

					// Opening the browser is decided each round, but the clipboard gets the URL
					// either way.
					if (ShouldOpenBrowser(hasDeviceId))
					{
						_shellService.OpenUrlInBrowser(imageUrl.URLForBrowser, true);
					}

					await _shellService.SetClipboardText(imageUrl.URLForClipboard);
				}
				catch (TaskCanceledException)
				{
					// User canceled. Do nothing.
				}
				catch (Exception e)
				{
					// A TaskCanceledException is ignored silently. Any other failure is reported
					// and shown, and in both cases the loop starts a new round unless disposed.
					await _errorCollectService.SendExceptionAsync(e);
					_errorDisplayer.DisplayError(e);
				}
			}
		}

		private bool HasDeviceId()
		{
			var velretraId = _settingStore.LoadVelretraId();
			return !string.IsNullOrWhiteSpace(velretraId);
		}

		private bool ShouldOpenBrowser(bool hasDeviceId)
		{
			if (!hasDeviceId)
			{
				// always open for Anonymous
				return true;
			}

			// An unset value (null) counts as open, so only an explicit false keeps the browser
			// closed for users with an ID.
			return _settingStore.LoadOpenBrowser() != false;
		}

		private async Task PlaySoundIfNeededAsync(string resourceName)
		{
			// As with the browser, only an explicit false turns sounds off, and null plays them.
			if (_settingStore.LoadPlaySound() != false)
			{
				await _soundPlayService.PlaySoundAsync(resourceName);
			}
		}

		public void OnSettingIconClick()
		{
			_shellService.LaunchGyStationSetting();
		}

		public void ToggleSystemSound()
		{
			_autoRecordingSession.ToggleSystemSound();
		}

		public void ToggleMicSound()
		{
			_autoRecordingSession.ToggleMicSound();
		}
	}
}
