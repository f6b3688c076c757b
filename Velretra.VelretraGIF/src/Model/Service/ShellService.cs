/*
 * Wraps the shell actions the UI needs: opening a URL with the default handler, putting text on
 * the clipboard from a dedicated STA thread, and opening the settings file with its associated
 * program, creating the file empty if it is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;

namespace Velretra.VelretraGIF.Model.Service
{
    public interface IShellService
    {
        void OpenUrlInBrowser(string url, bool ignoreError);
        Task SetClipboardText(string text);
        void LaunchGyStationSetting();
    }

    public class ShellService : IShellService
    {
        public void OpenUrlInBrowser(string url, bool ignoreError)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e) when (ignoreError)
            {
                Console.WriteLine($"Opening {url} failed : {e}");
            }
        }

        public Task SetClipboardText(string text)
        {
            // クリップボードは STA スレッドからしか使えない
            var tcs = new TaskCompletionSource<bool>();
            // A new thread for each call; the task completes on that thread, carrying SetText's
            // exception if it fails.
            var thread = new Thread(() =>
            {
                try
                {
                    System.Windows.Clipboard.SetText(text);
                    tcs.SetResult(true);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// 設定はファイルなので、既定のプログラムで開く
        /// </summary>
        public void LaunchGyStationSetting()
        {
            // The folder and an empty file are created first, because shell-executing a path that
            // does not exist throws.
            var path = SettingStore.DefaultFilePath;
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
