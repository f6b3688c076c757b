/*
 * Runs a small HTTP server for tests. The constructor picks a free loopback port, starts an
 * HttpListener on it and launches a background loop that serves one request at a time. Each
 * request is copied into a Request record and queued before the handler's status and body are
 * written back. Tests can then call Take to inspect, in order, what the client sent. Dispose
 * closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Velretra.Tests
{
    /// <summary>A listener on 127.0.0.1 that records each request and answers with the given handler.</summary>
    public sealed class TestHttpServer : IDisposable
    {
        /// <summary>
        /// Holds a snapshot of one request. Body keeps the whole input stream, so it stays readable
        /// after the connection has closed.
        /// </summary>
        public class Request
        {
            public string Method;
            public string PathAndQuery;
            public string ContentType;
            public byte[] Body;
            public string BodyText => Encoding.UTF8.GetString(Body);
        }

        private readonly HttpListener _listener = new HttpListener();
        public readonly BlockingCollection<Request> Requests = new BlockingCollection<Request>();
        public string BaseUrl { get; }

        public TestHttpServer(Func<Request, (int status, string body)> handler)
        {
            // Binding to port 0 makes the OS choose a free port. The probe is stopped at once so
            // HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            // HttpListener requires each prefix to end with a slash.
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, and the loop then
                    // returns quietly.
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    var ms = new MemoryStream();
                    context.Request.InputStream.CopyTo(ms);
                    var request = new Request { Method = context.Request.HttpMethod, PathAndQuery = context.Request.Url.PathAndQuery, ContentType = context.Request.ContentType, Body = ms.ToArray() };
                    // The request is queued before the reply is written, so once the client has
                    // its response, Take will find the request.
                    Requests.Add(request);
                    var (status, body) = handler(request);
                    // A null body becomes an empty reply.
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Waits up to 20 seconds for the next request and throws on timeout rather than returning
        /// null. For example, the first Take in the upload test returns the device_info request
        /// because that request was sent first.
        /// </summary>
        public Request Take() => Requests.TryTake(out var r, TimeSpan.FromSeconds(20)) ? r : throw new TimeoutException("no request");

        public void Dispose() => _listener.Close();
    }
}
