/*
 * Registers system-wide hotkeys through the Win32 RegisterHotKey API against a hidden message-only
 * window, and calls the handler registered under a name when WM_HOTKEY arrives. Start must run
 * before AddOrReplace, which uses the window handle. Each registration takes a new id from a
 * counter, and names map to their id and handler. Stop unregisters every name and destroys the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using Velretra.ShortcutKey.Model;

namespace Velretra.ShortcutKey.UI
{
    /// <summary>
    /// システム全体のホットキーを登録し、押されたらハンドラを呼ぶ
    /// </summary>
    public class ShortcutKeyManager
    {
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// A window whose parent is HWND_MESSAGE is message-only, so it receives hotkey messages
        /// without being shown.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        private readonly Dictionary<string, (int id, EventHandler<ShortcutKeyEventArgs> handler)> _hotKeys = new Dictionary<string, (int, EventHandler<ShortcutKeyEventArgs>)>();
        private HwndSource _source;
        private int _nextId = 1;

        public void Start()
        {
            // Calling Start again keeps the existing window.
            if (_source != null)
            {
                return;
            }
            _source = new HwndSource(new HwndSourceParameters("VelretraShortcutKey") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
            _source.AddHook(WndProc);
        }

        public void Stop()
        {
            // The keys are copied because Remove changes the dictionary during the loop.
            foreach (var name in new List<string>(_hotKeys.Keys))
            {
                Remove(name);
            }
            _source?.Dispose();
            _source = null;
        }

        public void AddOrReplace(string name, Key key, ModifierKeys modifierKeys, EventHandler<ShortcutKeyEventArgs> handler)
        {
            // Removing any old registration first lets the same name be re-bound. Ids are never
            // reused, so binding one name three times uses ids 1, 2 and 3.
            Remove(name);
            var id = _nextId++;
            // The WPF ModifierKeys flags have the same values as the Win32 MOD_ flags, so the cast
            // passes them through.
            if (!NativeMethods.RegisterHotKey(_source.Handle, id, (uint)modifierKeys, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                Console.WriteLine($"RegisterHotKey failed : {name} {modifierKeys} {key}, error={Marshal.GetLastWin32Error()}");
            }
            // The entry is stored even when registration failed, so the name stays known and
            // Remove still unregisters it.
            _hotKeys[name] = (id, handler);
        }

        public void Remove(string name)
        {
            if (_hotKeys.TryGetValue(name, out var hotKey))
            {
                NativeMethods.UnregisterHotKey(_source.Handle, hotKey.id);
                _hotKeys.Remove(name);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                foreach (var hotKey in _hotKeys.Values)
                {
                    // For WM_HOTKEY, wParam carries the id given at registration.
                    if (hotKey.id == wParam.ToInt32())
                    {
                        var args = new ShortcutKeyEventArgs();
                        hotKey.handler(this, args);
                        handled = args.Handled;
                    }
                }
            }
            return IntPtr.Zero;
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        }
    }
}
