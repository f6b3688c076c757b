/*
 * Decides the Instant Replay feature level for this device: it fetches device info from an
 * AnalyticsDeviceInfoSource built on the API client and settings, and maps Paid to FullFeature and
 * anything else to FreeFeature.
 */
using System.Threading.Tasks;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    public class InstantReplayAvailabilityChecker
    {
        private readonly IDeviceInfoSource _deviceInfoSource;

        public InstantReplayAvailabilityChecker(IApiClient apiClient, ISettingStore settingStore)
        {
            _deviceInfoSource = new AnalyticsDeviceInfoSource(apiClient, settingStore);
        }

        /// <summary>
        /// 支払い済みの端末なら全機能。通信に失敗したら例外を投げる
        /// </summary>
        public async Task<InstantReplayAvailability> CheckAvailability()
        {
            // A failed fetch throws here rather than falling back to FreeFeature.
            return await _deviceInfoSource.FetchDeviceInfo() == DeviceInfo.Paid
                ? InstantReplayAvailability.FullFeature
                : InstantReplayAvailability.FreeFeature;
        }
    }
}
