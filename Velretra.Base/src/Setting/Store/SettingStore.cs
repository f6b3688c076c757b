/*
 * Persists settings as Name=value lines in a text file, by default under the user's roaming
 * application data folder. Every Load rereads and parses the whole file. Every Store rereads it,
 * changes one entry and rewrites every line, so a value written by another instance between calls
 * is seen. Load and Store lock on the instance. Booleans are written as "True" or "False" and
 * parsed back without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Velretra.Base.Setting.Store
{
    /// <summary>
    /// 設定ファイル（1行に Name=value）を読み書きする
    /// </summary>
    public class SettingStore : ISettingStore
    {
        public static readonly string DefaultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra", "settings.txt");

        private readonly string _filePath;

        public SettingStore() : this(DefaultFilePath)
        {
        }

        public SettingStore(string filePath)
        {
            _filePath = filePath;
        }

        public string LoadSentryDeviceId(string defaultValue) => Load("SentryDeviceId", defaultValue);
        public void StoreSentryDeviceId(string deviceId) => Store("SentryDeviceId", deviceId);
        public string LoadVelretraId(string defaultValue = null) => Load("VelretraId", defaultValue);
        public bool? LoadReplayRecordSystemAudio() => LoadBool("ReplayRecordSystemAudio");
        public void StoreReplayRecordSystemAudio(bool record) => Store("ReplayRecordSystemAudio", record.ToString());
        public bool? LoadOpenBrowser() => LoadBool("OpenBrowser");
        public bool? LoadPlaySound() => LoadBool("PlaySound");
        public bool? LoadUseIeProxyConfig() => LoadBool("UseIeProxyConfig");
        public void StoreUseIeProxyConfig(bool useIeConfig) => Store("UseIeProxyConfig", useIeConfig.ToString());
        public string LoadApiBaseUrl() => Load("ApiBaseUrl", null);
        public string LoadSentryDsn() => Load("SentryDsn", null);

        private bool? LoadBool(string name)
        {
            // A missing or unparseable value gives null. For example, "UseIeProxyConfig=yes"
            // yields null.
            return bool.TryParse(Load(name, null), out var value) ? value : (bool?)null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public string Load(string name, string defaultValue)
        {
            return ReadAll().TryGetValue(name, out var value) ? value : defaultValue;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Store(string name, string value)
        {
            var values = ReadAll();
            values[name] = value;
            // Creates the folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllLines(_filePath, values.Select(pair => pair.Key + "=" + pair.Value));
        }

        private Dictionary<string, string> ReadAll()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(_filePath))
            {
                return values;
            }

            foreach (var line in File.ReadAllLines(_filePath))
            {
                var index = line.IndexOf('=');
                if (index > 0)
                {
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            return values;
        }
    }
}
