/*
 * Formats a shortcut key for a context menu: empty text when the key is disabled, otherwise its
 * string form.
 */
using Velretra.ShortcutKey.Model;

namespace Velretra.VelretraGIF.UI.Capture
{
    internal static class ShortcutKeyExtensions
    {
        internal static string ToContextMenuDisplayString(this ShortcutKey.Model.ShortcutKey shortcutKey)
        {
            return shortcutKey.IsDisabled ? "" : $"{shortcutKey}";
        }
    }
}
