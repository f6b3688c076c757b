/*
 * Describes the window in front at the time of the call. user32 calls get the foreground window
 * handle, its title and its owning process id, and the process name is read from that id. Any
 * failure is logged and returns an empty UploadMetadata instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Velretra.Data.Api;

namespace Velretra.VelretraGIF.Model.Service
{
    public interface IMetadataService
    {
        UploadMetadata GetForegroundWindowMetadata();
    }

    /// <summary>
    /// 録画終了時の前面ウィンドウのタイトルとプログラム名
    /// </summary>
    public class MetadataService : IMetadataService
    {
        public UploadMetadata GetForegroundWindowMetadata()
        {
            try
            {
                var hWnd = NativeMethods.GetForegroundWindow();
                // Titles longer than the 512-character buffer are cut off.
                var title = new StringBuilder(512);
                NativeMethods.GetWindowText(hWnd, title, title.Capacity);
                NativeMethods.GetWindowThreadProcessId(hWnd, out var processId);
                // The Process object is disposed once its name has been read.
                using (var process = Process.GetProcessById((int)processId))
                {
                    return new UploadMetadata { Title = title.ToString(), App = process.ProcessName };
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Getting metadata failed : {e}");
                return new UploadMetadata();
            }
        }

        /// <summary>
        /// GetWindowText uses the Unicode variant, so titles keep characters outside ASCII.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            internal static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

            [DllImport("user32.dll")]
            internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        }
    }
}
