/*
 * Looks up user-facing strings by key for the UI culture that is current when the class is first
 * used. The static constructor fills English and Japanese tables, and Search tries the current
 * culture's table, then English, then falls back to the key's own name. Neither table holds every
 * key, so some keys always come back as their enum name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velretra.Error
{
    internal class Multilingual
    {
        internal enum Key
        {
            CaptureImage,
            CaptureGIF,
            Exit,
            ErrorUnsupportedWindowsVersion,
            ErrorProxy,
            Error50x,
            ErrorX264Exe,
            ErrorUploadingVideoTimedOut,
            ErrorRequiredFileNotFound,
            UrlCopiedTitle,
            UrlCopiedMessage,
            ReplayCaptureWithMessage,
            ReplayUploading,
            ReplayUploaded
        };

        /// <summary>
        /// Read only once, in the static constructor, so a later change of the thread's UI culture
        /// does not affect lookups.
        /// </summary>
        static System.Globalization.CultureInfo CultureInfo;
        static System.Globalization.CultureInfo CultureInfoEn;
        /// <summary>
        /// Keyed by CultureInfo equality, so a lookup matches only a culture with exactly the same
        /// name as the one used to build the table.
        /// </summary>
        static Dictionary<System.Globalization.CultureInfo, Dictionary<Key, string>> MultilingualDictionary;

        static Multilingual()
        {
            CultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            CultureInfoEn = new System.Globalization.CultureInfo("en");
            MultilingualDictionary = new Dictionary<System.Globalization.CultureInfo, Dictionary<Key, string>>();

            // The English table has no entry for CaptureImage, CaptureGIF, Exit, Error50x,
            // ErrorX264Exe, ErrorUploadingVideoTimedOut, UrlCopiedTitle or UrlCopiedMessage, so
            // Search returns those names unchanged.
            MultilingualDictionary[CultureInfoEn] = new Dictionary<Key, string>();
            MultilingualDictionary[CultureInfoEn][Key.ErrorRequiredFileNotFound] = "Required files are missing to run Velretra GIF. Reinstall Velretra and launch Velretra GIF from Desktop shortcut.";
            MultilingualDictionary[CultureInfoEn][Key.ErrorUnsupportedWindowsVersion] = "Velretra GIF needs Windows 7 or later.";
            MultilingualDictionary[CultureInfoEn][Key.ErrorProxy] = "Could not connect to Velretra. Check your network and proxy settings.";
            // The {0} placeholder is kept in the stored text; Search returns the raw template and
            // the caller must format it.
            MultilingualDictionary[CultureInfoEn][Key.ReplayCaptureWithMessage] = "Instant Replay is recording. Press {0} to save the last seconds.";
            MultilingualDictionary[CultureInfoEn][Key.ReplayUploading] = "Uploading the replay...";
            MultilingualDictionary[CultureInfoEn][Key.ReplayUploaded] = "Replay uploaded. The URL is copied to the clipboard.";

            // Only the specific culture "ja-JP" is registered, so a UI culture of plain "ja"
            // misses this table and falls back to English.
            var cultureInfoJp = new System.Globalization.CultureInfo("ja-JP");
            MultilingualDictionary[cultureInfoJp] = new Dictionary<Key, string>();
            MultilingualDictionary[cultureInfoJp][Key.ErrorUnsupportedWindowsVersion] = "Velretra GIFにはWindows 7以降が必要です。";
            MultilingualDictionary[cultureInfoJp][Key.ErrorProxy] = "Velretraに接続できませんでした。ネットワークとプロキシの設定を確認してください。";
            MultilingualDictionary[cultureInfoJp][Key.ReplayCaptureWithMessage] = "インスタントリプレイで録画中です。{0} で直前の数秒を保存します。";
            MultilingualDictionary[cultureInfoJp][Key.ReplayUploading] = "リプレイをアップロードしています...";
            MultilingualDictionary[cultureInfoJp][Key.ReplayUploaded] = "リプレイをアップロードしました。URLをクリップボードにコピーしました。";
            MultilingualDictionary[cultureInfoJp][Key.ErrorRequiredFileNotFound] = "Velretra GIFを実行するために必要なファイルが見つかりませんでした。Gyazoを再インストールして、デスクトップのショートカットからGyazo GIFを起動してください";
        }

        /// <summary>
        /// Example: with UI culture fr-FR and key ErrorProxy, there is no French table, so the
        /// English text is returned; with key Exit, neither table has it, so "Exit" is returned.
        /// </summary>
        public static string Search(Key key)
        {
            // Current language
            if (MultilingualDictionary.ContainsKey(CultureInfo) && MultilingualDictionary[CultureInfo].ContainsKey(key))
            {
                return MultilingualDictionary[CultureInfo][key];
            }

            // English
            if (MultilingualDictionary.ContainsKey(CultureInfoEn) && MultilingualDictionary[CultureInfoEn].ContainsKey(key))
            {
                return MultilingualDictionary[CultureInfoEn][key];
            }

            // The last fallback, so Search never returns null for a defined key.
            return System.Enum.GetName(typeof(Key), key);
        }
    }
}
