/*
 * Reads the finish-auto-recording shortcut from the setting file. It returns null when the entry
 * is absent or when ShortcutKey.Parse cannot read it.
 */
using Velretra.Base.Setting.Store;

namespace Velretra.ShortcutKey.Model.Settings
{
    public interface IShortcutKeyStore
    {
        ShortcutKey LoadFinishAutoRecordingShortcutKey();
    }

    public class ShortcutKeyStore : IShortcutKeyStore
    {
        /// <summary>
        /// Takes the concrete SettingStore because it calls its public Load with a raw setting
        /// name.
        /// </summary>
        private readonly SettingStore _settingStore;

        public ShortcutKeyStore() : this(new SettingStore())
        {
        }

        public ShortcutKeyStore(SettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        public ShortcutKey LoadFinishAutoRecordingShortcutKey()
        {
            var text = _settingStore.Load("FinishAutoRecordingShortcutKey", null);
            return text == null ? null : ShortcutKey.Parse(text);
        }
    }
}
