/*
 * Tests for error handling. ErrorService passes only the first error of a run to its handlers and
 * collector until that error is resolved. ErrorDisplayer builds dialog text for HTTP, network,
 * missing-file and aggregate errors. SentryErrorCollectService sends events to a local
 * TestHttpServer, using a device id kept in a SettingStore. The fakes declared here are also used
 * by the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.UI.Common;
using Xunit;

namespace Velretra.Tests
{
    public class ErrorTests
    {
        /// <summary>
        /// Fake collector that keeps every exception sent to it and drops plain messages.
        /// </summary>
        internal class RecordingCollector : IErrorCollectService
        {
            public readonly List<Exception> Exceptions = new List<Exception>();
            public Task SendExceptionAsync(Exception ex) { Exceptions.Add(ex); return Task.FromResult(0); }
            public Task SendMessageAsync(string message) => Task.FromResult(0);
        }

        /// <summary>
        /// Fake dialog service that keeps each message text instead of showing it.
        /// </summary>
        internal class RecordingDialogService : IDialogService
        {
            public readonly List<string> Messages = new List<string>();
            public void ShowErrorDialog(string message) => Messages.Add(message);
        }

        [Fact]
        public void ErrorService_CollectsTheErrorAndIgnoresNestedOnesUntilResolved()
        {
            var collector = new RecordingCollector();
            var service = new ErrorService(collector);
            var shown = new List<Exception>();
            service.OnNewError += (s, e) => shown.Add(e.Exception);

            var first = new Exception("first");
            service.NewError(first);
            // This error arrives while first is unresolved, so it is expected to reach neither the
            // handler nor the collector.
            service.NewError(new Exception("nested"));
            Assert.Equal(new[] { first }, shown);
            Assert.Equal(new[] { first }, collector.Exceptions);

            // Clears the current error, so the next one is reported again.
            service.ResolveCurrentError();
            var third = new Exception("third");
            service.NewError(third);
            Assert.Equal(new[] { first, third }, shown);
        }

        [Fact]
        public void ErrorDisplayer_BuildsTheTextForEachKindOfError()
        {
            var dialog = new RecordingDialogService();
            // The second argument is the version text expected in every message.
            var displayer = new ErrorDisplayer(dialog, "VelretraGIF/1.0");

            // The title begins the text, and the status appears as code and reason ("502 Bad
            // Gateway"), followed by the response body text.
            displayer.DisplayError(new FailHttpStatusException(HttpStatusCode.BadGateway, "Bad Gateway", "upstream down"), "Upload failed");
            // The inner exception's message is expected in the text as well.
            displayer.DisplayError(new HttpRequestException("send failed", new IOException("connection refused")), null);
            // Only the file name is expected, not the temp directory, along with reinstall advice.
            displayer.DisplayError(new RequiredFileNotFoundException(Path.Combine(Path.GetTempPath(), "lame.exe")), "");
            // The aggregate is expected to be unwrapped, so the text shows its inner 404 error.
            displayer.DisplayError(new AggregateException(new FailHttpStatusException(HttpStatusCode.NotFound, "Not Found", "")), "");

            Assert.StartsWith("Upload failed", dialog.Messages[0]);
            Assert.Contains("502 Bad Gateway", dialog.Messages[0]);
            Assert.Contains("upstream down", dialog.Messages[0]);
            Assert.Contains("send failed", dialog.Messages[1]);
            Assert.Contains("connection refused", dialog.Messages[1]);
            Assert.Contains("File not found : lame.exe", dialog.Messages[2]);
            Assert.Contains("Reinstall Velretra", dialog.Messages[2]);
            Assert.Contains("404 Not Found", dialog.Messages[3]);
            Assert.All(dialog.Messages, m => Assert.Contains("VelretraGIF/1.0", m));
        }

        [Fact]
        public async Task SentryErrorCollectService_SendsTheEventWithoutServerNameAndAStoredDeviceId()
        {
            using (var server = new TestHttpServer(r => (200, "{}")))
            {
                var store = new SettingStore(Path.GetTempFileName());
                var port = new Uri(server.BaseUrl).Port;
                // The DSN carries a public key, the local host and port, and project 42; events
                // are expected at /api/42/store/ on that host.
                var service = new SentryErrorCollectService($"http://publickey@127.0.0.1:{port}/42", store);

                await service.SendExceptionAsync(new InvalidOperationException("boom"));
                var first = server.Take();
                await service.SendMessageAsync("hello");
                var second = server.Take();

                Assert.Equal("/api/42/store/", first.PathAndQuery);
                // The event is expected to carry an empty server_name.
                Assert.Contains("\"server_name\":\"\"", first.BodyText);
                Assert.Contains("boom", first.BodyText);
                // The first send is expected to create and store a device id, and both events must
                // carry that same id.
                var deviceId = store.LoadSentryDeviceId(null);
                Assert.NotNull(deviceId);
                Assert.Contains($"\"id\":\"{deviceId}\"", first.BodyText);
                Assert.Contains($"\"id\":\"{deviceId}\"", second.BodyText);
                Assert.Contains("hello", second.BodyText);
            }
        }
    }
}
