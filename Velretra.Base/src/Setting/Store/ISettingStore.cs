/*
 * Contract for persisted settings. String loads return the given default when a value is missing,
 * and boolean loads return null when no usable value exists.
 */
namespace Velretra.Base.Setting.Store
{
    public interface ISettingStore
    {
        string LoadSentryDeviceId(string defaultValue);
        void StoreSentryDeviceId(string deviceId);
        string LoadVelretraId(string defaultValue = null);
        bool? LoadReplayRecordSystemAudio();
        void StoreReplayRecordSystemAudio(bool record);
        bool? LoadOpenBrowser();
        bool? LoadPlaySound();
        bool? LoadUseIeProxyConfig();
        void StoreUseIeProxyConfig(bool useIeConfig);
        string LoadApiBaseUrl();
        string LoadSentryDsn();
    }
}
