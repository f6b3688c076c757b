/*
 * Tests the API client, the window-message control channel and the shortcut key store against real
 * local resources: an HTTP listener on loopback, a named message service and a temp-file setting
 * store. NewSettingStore is the shared factory, also reused by the UI tests, and it points the
 * client at a test server through the "ApiBaseUrl" setting. Each test builds its own store and
 * server, so the tests share no state.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.Messaging;
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Xunit;

namespace Velretra.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Each call gets a fresh temp file, so stores never see each other's keys. Passing null
        /// leaves ApiBaseUrl unset, as in the shortcut key test, which needs no server.
        /// </summary>
        internal static SettingStore NewSettingStore(string apiBaseUrl = null)
        {
            var store = new SettingStore(Path.GetTempFileName());
            if (apiBaseUrl != null)
            {
                store.Store("ApiBaseUrl", apiBaseUrl);
            }
            return store;
        }

        [Fact]
        public async Task ApiClient_FetchesDeviceInfoAndUploads()
        {
            using (var server = new TestHttpServer(r => r.PathAndQuery.StartsWith("/device_info")
                ? (200, "{\"long_video\": true}")
                : (200, "{\"url\": \"http://v.example/abc\", \"token\": \"t1\"}")))
            {
                var client = new ApiClient(NewSettingStore(server.BaseUrl));
                var video = Path.GetTempFileName();
                File.WriteAllText(video, "VIDEO-BYTES");
                var audio = Path.GetTempFileName();
                File.WriteAllText(audio, "AUDIO-BYTES");
                // -1 means "never reported". SyncProgress writes synchronously, so the last value
                // can be read right after the await.
                int lastProgress = -1;

                var info = await client.FetchDeviceInfo("dev 1", false);
                var url = await client.UploadVideo(video, new[] { audio }, new UploadMetadata { Title = "Notepad", App = "notepad.exe" }, "dev 1", false, new SyncProgress(p => lastProgress = p), CancellationToken.None);

                Assert.True(info.LongVideo);
                // Requests are taken in arrival order, and the space in "dev 1" must be encoded as
                // %20 in the query string.
                Assert.Equal("/device_info?device_id=dev%201", server.Take().PathAndQuery);
                var upload = server.Take();
                Assert.Equal("/upload", upload.PathAndQuery);
                Assert.StartsWith("multipart/form-data", upload.ContentType);
                // The multipart body is read as UTF-8 text, so each file's content and each
                // metadata field must appear in it verbatim.
                foreach (var expected in new[] { "VIDEO-BYTES", "AUDIO-BYTES", "Notepad", "notepad.exe", "dev 1" })
                {
                    Assert.Contains(expected, upload.BodyText);
                }
                Assert.Equal("http://v.example/abc?token=t1", url.URLForBrowser);
                Assert.Equal(100, lastProgress);
            }
        }

        [Fact]
        public async Task ApiClient_ThrowsFailHttpStatusExceptionWithTheBody()
        {
            using (var server = new TestHttpServer(r => (500, "database down")))
            {
                var client = new ApiClient(NewSettingStore(server.BaseUrl));
                // A 500 reply must surface as FailHttpStatusException carrying both the status
                // code and the raw body text.
                var e = await Assert.ThrowsAsync<FailHttpStatusException>(() => client.FetchDeviceInfo("dev", false));
                Assert.Equal(HttpStatusCode.InternalServerError, e.StatusCode);
                Assert.Equal("database down", e.Content);
            }
        }

        [Fact]
        public async Task ControlMessage_ReachesTheServiceAndNoServiceIsSeenAsAbsent()
        {
            // A GUID suffix makes the name unique per run, so the existence check before Create
            // cannot find a leftover service or one started by a parallel test.
            var serviceName = "VelretraTest" + Guid.NewGuid().ToString("N");
            var client = new WindowMessageClient(serviceName);
            Assert.False(client.DoesWindowMessageServiceExist());

            var received = new TaskCompletionSource<ControlMessageType>();
            using (var service = new WindowMessageServiceFactory().Create(serviceName))
            {
                // TrySetResult ignores any later messages instead of throwing on a second result.
                service.ControlMessageReceived += (s, m) => received.TrySetResult(m.MessageType);
                Assert.True(client.DoesWindowMessageServiceExist());
                client.SendControlMessage(new ControlMessage(ControlMessageType.MakeTopMost));
                // WhenAny with a 20-second delay bounds the wait. If the message never arrives,
                // the delay task wins and Assert.Same fails instead of the test hanging.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(20000)));
                Assert.Equal(ControlMessageType.MakeTopMost, await received.Task);
            }
        }

        [Fact]
        public void ShortcutKeyStore_ReadsTheStoredKeyAndGivesNullWhenUnset()
        {
            var settingStore = NewSettingStore();
            var store = new ShortcutKeyStore(settingStore);
            // With nothing stored, the loader returns null rather than the default key; the
            // default "Ctrl + Alt + R" is a separate constant.
            Assert.Null(store.LoadFinishAutoRecordingShortcutKey());
            Assert.Equal("Ctrl + Alt + R", DefaultShortcutKeys.DoneAutoRecording.ToString());

            settingStore.Store("FinishAutoRecordingShortcutKey", "Ctrl + Shift + F9");
            var key = store.LoadFinishAutoRecordingShortcutKey();
            Assert.Equal("Ctrl + Shift + F9", key.ToString());
            Assert.False(key.IsDisabled);

            // The literal "None" is parsed into a key flagged as disabled, not into null.
            settingStore.Store("FinishAutoRecordingShortcutKey", "None");
            Assert.True(store.LoadFinishAutoRecordingShortcutKey().IsDisabled);
        }
    }

    /// <summary>
    /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// the captured synchronization context; this is why lastProgress is already 100 when
    /// UploadVideo returns.
    /// </summary>
    internal class SyncProgress : IProgress<int>
    {
        private readonly Action<int> _handler;
        public SyncProgress(Action<int> handler) => _handler = handler;
        public void Report(int value) => _handler(value);
    }
}
