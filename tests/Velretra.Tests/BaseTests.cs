/*
 * Unit tests for three base helpers: the browser and clipboard forms of ImageURL, SettingStore
 * persistence across instances that read the same file, and AutoProxyRetryer's fallback between
 * the two proxy choices. The stores use fresh temp paths, so they start empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Model;
using Xunit;

namespace Velretra.Tests
{
    public class BaseTests
    {
        [Fact]
        public void ImageURL_KeepsTheTokenForTheBrowserOnly()
        {
            // The token goes into a token query parameter only in the browser URL; a token made
            // only of whitespace is dropped.
            var url = new ImageURL("https://v.example/abc", "t0k");
            Assert.Equal("https://v.example/abc?token=t0k", url.URLForBrowser);
            Assert.Equal("https://v.example/abc", url.URLForClipboard);
            Assert.Equal("https://v.example/abc", new ImageURL("https://v.example/abc", " ").URLForBrowser);
        }

        [Fact]
        public void SettingStore_KeepsValuesInItsFileAndGivesTheDefaultWhenUnset()
        {
            // The directory is GUID-named and does not exist yet, so the settings file starts
            // absent and every value starts unset.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.txt");
            var store = new SettingStore(path);
            Assert.Null(store.LoadReplayRecordSystemAudio());
            Assert.Equal("", store.LoadVelretraId(""));

            store.StoreReplayRecordSystemAudio(true);
            store.StoreSentryDeviceId("dev-1");
            // This line is written by hand with spaces around '=', so the reopened store must also
            // parse lines written this way.
            File.AppendAllText(path, "VelretraId = user-7\n");

            var reopened = new SettingStore(path);
            Assert.True(reopened.LoadReplayRecordSystemAudio());
            Assert.Equal("dev-1", reopened.LoadSentryDeviceId(null));
            Assert.Equal("user-7", reopened.LoadVelretraId());
        }

        [Fact]
        public async Task AutoProxyRetryer_FallsBackToTheOtherChoiceAndRemembersIt()
        {
            var store = new SettingStore(Path.GetTempFileName());
            var calls = new List<bool>();
            // Fails for the non-IE proxy choice and succeeds for the IE choice, recording every
            // choice that is tried.
            Func<bool, Task<string>> call = useIeConfig =>
            {
                calls.Add(useIeConfig);
                if (!useIeConfig)
                {
                    throw new HttpRequestException("no route");
                }
                return Task.FromResult("ok");
            };

            Assert.Equal("ok", await new AutoProxyRetryer(store).InvokeAsync(call));
            Assert.Equal("ok", await new AutoProxyRetryer(store).InvokeAsync(call));
            // The first retryer tries false, fails, then tries true. The second retryer starts
            // with the stored true, so the calls are false, true, true.
            Assert.Equal(new[] { false, true, true }, calls);
            Assert.True(store.LoadUseIeProxyConfig());
        }
    }
}
