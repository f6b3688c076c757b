/*
 * Win32 declarations for reading the cursor, drawing its icon, and copying screen pixels through
 * GDI device contexts. The handles these calls return are native and must be released with the
 * matching call: DestroyIcon for CopyIcon, DeleteObject for the bitmaps GetIconInfo fills in, and
 * DeleteDC for CreateCompatibleDC.
 */
using System;
using System.Runtime.InteropServices;

namespace Velretra.VelretraGIF.UI.Capture
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Bit in Cursorinfo.flags that is set while the cursor is visible.
        /// </summary>
        internal const int CURSOR_SHOWING = 0x00000001;

        /// <summary>
        /// Sequential layout keeps the fields in the same order as the native structure, which the
        /// marshaller relies on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Point
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Cursorinfo
        {
            /// <summary>
            /// Must hold the size of this struct before GetCursorInfo is called, or the call fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public Point ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Iconinfo
        {
            /// <summary>
            /// A C# bool marshals as a 4-byte Win32 BOOL by default, which matches the width of the
            /// native field.
            /// </summary>
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")]
        internal static extern bool GetCursorInfo(out Cursorinfo pci);

        [DllImport("user32.dll")]
        internal static extern IntPtr CopyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        internal static extern bool GetIconInfo(IntPtr hIcon, out Iconinfo piconinfo);

        [DllImport("user32.dll")]
        internal static extern bool DrawIcon(IntPtr hDC, int x, int y, IntPtr hIcon);

        [DllImport("user32.dll")]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();

        [DllImport("gdi32.dll")]
        internal static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        /// <summary>
        /// Returns the object that was selected before, which should be selected back before the DC
        /// is deleted.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        internal static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, int rop);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr hObject);
    }
}
