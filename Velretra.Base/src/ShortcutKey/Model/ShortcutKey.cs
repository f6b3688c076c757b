/*
 * Models a hotkey as a WPF Key plus ModifierKeys, converting to and from text such as "Ctrl + Alt
 * + R". Parse splits on '+', trims each part, maps every part but the last through
 * ModifierKey.Names and parses the last as a Key name. ToString joins the modifier names in the
 * order Names enumerates them. A Key of None marks the shortcut as disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Velretra.ShortcutKey.Model
{
    public class ShortcutKey
    {
        public NormalKey Key { get; private set; }
        public ModifierKey ModifierKey { get; private set; }
        public bool IsDisabled => Key.IsNoneKey;

        public ShortcutKey(System.Windows.Input.Key key, ModifierKeys modifierKeys)
        {
            Key = new NormalKey(key);
            ModifierKey = new ModifierKey(modifierKeys);
        }

        /// <summary>
        /// 「Ctrl + Alt + R」の形の文字列から作る。読めなければ null
        /// </summary>
        public static ShortcutKey Parse(string text)
        {
            var modifierKeys = ModifierKeys.None;
            var parts = text.Split('+').Select(part => part.Trim()).ToList();
            // For "Ctrl + Alt + R", the parts are Ctrl, Alt and R. Control and Alt are ORed
            // together and R parses as Key.R. Names are matched exactly, so "ctrl" or an unknown
            // word returns null.
            foreach (var part in parts.Take(parts.Count - 1))
            {
                var modifier = ModifierKey.Names.FirstOrDefault(pair => pair.Value == part);
                // When no name matches, FirstOrDefault returns a default pair whose Value is null.
                if (modifier.Value == null)
                {
                    return null;
                }
                modifierKeys |= modifier.Key;
            }
            return Enum.TryParse(parts.Last(), out System.Windows.Input.Key key) ? new ShortcutKey(key, modifierKeys) : null;
        }

        public override string ToString()
        {
            var modifiers = ModifierKey.ToString();
            // With no modifiers, only the key name is shown, for example "F9".
            return modifiers == "" ? Key.Key.ToString() : modifiers + " + " + Key.Key;
        }
    }

    public class NormalKey
    {
        public System.Windows.Input.Key Key { get; private set; }
        public bool IsNoneKey => Key == System.Windows.Input.Key.None;

        public NormalKey(System.Windows.Input.Key key)
        {
            Key = key;
        }
    }

    public class ModifierKey
    {
        internal static readonly Dictionary<ModifierKeys, string> Names = new Dictionary<ModifierKeys, string>
        {
            { ModifierKeys.Control, "Ctrl" },
            { ModifierKeys.Alt, "Alt" },
            { ModifierKeys.Shift, "Shift" },
            { ModifierKeys.Windows, "Win" },
        };

        private readonly ModifierKeys _modifierKeys;

        public ModifierKey(ModifierKeys modifierKeys)
        {
            _modifierKeys = modifierKeys;
        }

        public ModifierKeys ToModifierKeys() => _modifierKeys;

        /// <summary>
        /// Each flag set in _modifierKeys adds its name. None matches no entry and yields an empty
        /// string.
        /// </summary>
        public override string ToString() => string.Join(" + ", Names.Where(pair => _modifierKeys.HasFlag(pair.Key)).Select(pair => pair.Value));
    }

    public static class DefaultShortcutKeys
    {
        public static readonly ShortcutKey DoneAutoRecording = new ShortcutKey(System.Windows.Input.Key.R, ModifierKeys.Control | ModifierKeys.Alt);
    }

    public class ShortcutKeyEventArgs : EventArgs
    {
        /// <summary>
        /// A handler sets this to mark the hotkey message as handled.
        /// </summary>
        public bool Handled { get; set; }
    }
}
