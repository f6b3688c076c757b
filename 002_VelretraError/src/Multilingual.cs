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
            UrlCopiedMessage
        };

        static System.Globalization.CultureInfo CultureInfo;
        static System.Globalization.CultureInfo CultureInfoEn;
        static Dictionary<System.Globalization.CultureInfo, Dictionary<Key, string>> MultilingualDictionary;

        static Multilingual()
        {
            CultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            CultureInfoEn = new System.Globalization.CultureInfo("en");
            MultilingualDictionary = new Dictionary<System.Globalization.CultureInfo, Dictionary<Key, string>>();

            MultilingualDictionary[CultureInfoEn] = new Dictionary<Key, string>();
            MultilingualDictionary[CultureInfoEn][Key.ErrorRequiredFileNotFound] = "Required files are missing to run Velretra GIF. Reinstall Velretra and launch Velretra GIF from Desktop shortcut.";

            var cultureInfoJp = new System.Globalization.CultureInfo("ja-JP");
            MultilingualDictionary[cultureInfoJp] = new Dictionary<Key, string>();
            MultilingualDictionary[cultureInfoJp][Key.ErrorRequiredFileNotFound] = "Velretra GIFを実行するために必要なファイルが見つかりませんでした。Gyazoを再インストールして、デスクトップのショートカットからGyazo GIFを起動してください";
        }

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

            return System.Enum.GetName(typeof(Key), key);
        }
    }
}
