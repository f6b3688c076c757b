/*
 * Decides whether this device counts as paid, free or unknown. It reads the stored device ID from
 * the setting store and queries the API through a proxy-aware retryer only when the ID is
 * non-blank. The response's LongVideo flag then picks Paid or Free.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;

namespace Velretra.VelretraGIF.Model
{
    internal class AnalyticsDeviceInfoSource : IDeviceInfoSource
    {
        private readonly IApiClient _apiClient;
        private readonly ISettingStore _settingStore;

        internal AnalyticsDeviceInfoSource(IApiClient apiClient, ISettingStore settingStore)
        {
            _apiClient = apiClient;
            _settingStore = settingStore;
        }

        public async Task<DeviceInfo> FetchDeviceInfo()
        {
            var deviceId = _settingStore.LoadVelretraId("");
            // A missing, empty or whitespace-only ID returns Unknown straight away, with no
            // network call made.
            if (string.IsNullOrWhiteSpace(deviceId))
                return DeviceInfo.Unknown;

            var retryer = new AutoProxyRetryer(_settingStore);
            // The retryer invokes the lambda and supplies the boolean it forwards to the API call,
            // so that proxy choice stays inside AutoProxyRetryer.
            var result = await retryer.InvokeAsync(useIeConfig => _apiClient.FetchDeviceInfo(deviceId, useIeConfig));
            return result.LongVideo ? DeviceInfo.Paid : DeviceInfo.Free;
        }
    }
}
