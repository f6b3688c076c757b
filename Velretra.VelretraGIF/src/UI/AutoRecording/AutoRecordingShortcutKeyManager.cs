/*
 * Keeps one global shortcut for ending auto recording in step with the stored settings.
 * SetupShortcutKeys reads the stored key, or a default if none is saved. It publishes that key
 * through ShortcutKeyFinish and then registers or removes it in the shared key manager. A press is
 * marked handled and passed on as OnFinishShortcutPressed. Start runs the key manager before the
 * setup, and ReloadSettings repeats the same setup.
 */
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Reactive.Bindings;
using System;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
	public class AutoRecordingShortcutKeyManager
	{
		/// <summary>
		/// The registration name is fixed, so every setup replaces or removes the same entry
		/// instead of adding another.
		/// </summary>
		private static readonly string ShortcutNameFinishAutoRecording = "FinishAutoRecording";

		private readonly ShortcutKeyManager _shortcutKeyManager;
		private readonly IShortcutKeyStore _shortcutKeyStore;

		public ReactiveProperty<ShortcutKey.Model.ShortcutKey> ShortcutKeyFinish { get; } = new ReactiveProperty<ShortcutKey.Model.ShortcutKey>();

		public AutoRecordingShortcutKeyManager(IShortcutKeyStore shortcutKeyStore, ShortcutKeyManager shortcutKeyManager)
		{
			_shortcutKeyStore = shortcutKeyStore;
			_shortcutKeyManager = shortcutKeyManager;
		}

		public event EventHandler OnFinishShortcutPressed;

		public void Start()
		{
			_shortcutKeyManager.Start();
			SetupShortcutKeys();
		}

		public void Stop()
		{
			_shortcutKeyManager.Stop();
		}

		public void ReloadSettings()
		{
			SetupShortcutKeys();
		}

		private void SetupShortcutKeys()
		{
			// A null from the store means nothing was saved, so the default key is used.
			var finishAutoRecordingShortcutKey = _shortcutKeyStore.LoadFinishAutoRecordingShortcutKey() ?? DefaultShortcutKeys.DoneAutoRecording;
			ShortcutKeyFinish.Value = finishAutoRecordingShortcutKey;

			ApplyShortcutKey(finishAutoRecordingShortcutKey, ShortcutNameFinishAutoRecording, HandleFinishShortcut);
		}

		private void ApplyShortcutKey(ShortcutKey.Model.ShortcutKey shortcutKey, string shortcutName, EventHandler<ShortcutKeyEventArgs> handler)
		{
			// A key set to none unregisters the shortcut rather than registering an empty key.
			// ShortcutKeyFinish still receives that key beforehand.
			if (shortcutKey.Key.IsNoneKey)
			{
				_shortcutKeyManager.Remove(shortcutName);
			}
			else
			{
				_shortcutKeyManager.AddOrReplace(shortcutName, shortcutKey.Key.Key, shortcutKey.ModifierKey.ToModifierKeys(), handler);
			}
		}

		private void HandleFinishShortcut(object sender, ShortcutKeyEventArgs e)
		{
			// The press is flagged handled on the key manager's event args, then forwarded as a
			// plain event without the key details.
			e.Handled = true;
			OnFinishShortcutPressed?.Invoke(this, EventArgs.Empty);
		}
	}
}
