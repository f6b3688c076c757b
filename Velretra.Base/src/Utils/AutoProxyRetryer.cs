/*
 * Calls func with the stored proxy choice, which defaults to false when unset. On an
 * HttpRequestException it retries once with the opposite choice. The choice that produced the
 * result is then stored. A failure on the retry propagates with nothing stored, and other
 * exception types are not retried.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;

namespace Velretra.Base.Utils
{
    /// <summary>
    /// IEのプロキシ設定を使う・使わないの一方で通信に失敗したら、もう一方で再試行し、成功した方を覚える
    /// </summary>
    public class AutoProxyRetryer
    {
        private readonly ISettingStore _settingStore;

        public AutoProxyRetryer(ISettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        public async Task<T> InvokeAsync<T>(Func<bool, Task<T>> func)
        {
            var useIeConfig = _settingStore.LoadUseIeProxyConfig() ?? false;
            T result;
            try
            {
                result = await func(useIeConfig);
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine($"Request failed (useIeConfig={useIeConfig}), retrying : {e.Message}");
                useIeConfig = !useIeConfig;
                result = await func(useIeConfig);
            }
            // Also stored after a first-try success, so an unset setting becomes explicit.
            _settingStore.StoreUseIeProxyConfig(useIeConfig);
            return result;
        }
    }
}
