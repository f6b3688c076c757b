// Stand-in for the SharpRaven library (Sentry client), written here from its callers in Velretra.Error:
// only the members that they call. RavenClient sends each event as JSON to the store address that the DSN names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using SharpRaven.Data;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryMessage
    {
        public string Message { get; private set; }

        public SentryMessage(string message)
        {
            Message = message;
        }

        public override string ToString() => Message;
    }

    public class SentryEvent
    {
        public Exception Exception { get; private set; }
        public SentryMessage Message { get; private set; }

        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public SentryEvent(SentryMessage message)
        {
            Message = message;
        }
    }

    [DataContract]
    public class SentryUser
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        public SentryUser(string id)
        {
            Id = id;
        }
    }

    public interface ISentryUserFactory
    {
        SentryUser Create();
    }

    /// <summary>Not used by this stand-in; the caller passes null.</summary>
    public interface ISentryRequestFactory
    {
    }

    [DataContract]
    public class SentryExceptionInfo
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "stacktrace")]
        public string StackTrace { get; set; }
    }

    [DataContract]
    public class JsonPacket
    {
        [DataMember(Name = "event_id")]
        public string EventID { get; set; } = Guid.NewGuid().ToString("N");

        [DataMember(Name = "project")]
        public string Project { get; set; }

        [DataMember(Name = "timestamp")]
        public string TimeStamp { get; set; } = DateTime.UtcNow.ToString("s");

        [DataMember(Name = "level")]
        public string Level { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "server_name")]
        public string ServerName { get; set; } = Environment.MachineName;

        [DataMember(Name = "platform")]
        public string Platform { get; set; } = "csharp";

        [DataMember(Name = "exception")]
        public List<SentryExceptionInfo> Exception { get; set; }

        [DataMember(Name = "fingerprint")]
        public string[] Fingerprint { get; set; }

        [DataMember(Name = "tags")]
        public Dictionary<string, string> Tags { get; set; }

        [DataMember(Name = "user")]
        public SentryUser User { get; set; }

        public string ToJson()
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(JsonPacket), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    public interface IJsonPacketFactory
    {
        JsonPacket Create(string project, SentryEvent @event);
        JsonPacket Create(string project, SentryMessage message, ErrorLevel level = ErrorLevel.Info, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null);
        /// <summary>
        /// The extra argument is accepted here but never put into the packet, whereas the real
        /// SharpRaven factory sends it as the event's extra data.
        /// </summary>
        JsonPacket Create(string project, Exception exception, SentryMessage message = null, ErrorLevel level = ErrorLevel.Error, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null);
    }

    public class JsonPacketFactory : IJsonPacketFactory
    {
        public JsonPacket Create(string project, SentryEvent @event)
        {
            return @event.Exception != null
                ? Create(project, @event.Exception, @event.Message)
                : Create(project, @event.Message);
        }

        public JsonPacket Create(string project, SentryMessage message, ErrorLevel level = ErrorLevel.Info, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null)
        {
            return new JsonPacket
            {
                Project = project,
                Message = message?.Message,
                Level = level.ToString().ToLowerInvariant(),
                Tags = tags == null ? null : new Dictionary<string, string>(tags),
                Fingerprint = fingerprint
            };
        }

        /// <summary>
        /// Each exception in the inner chain becomes one entry whose stack trace is a single plain
        /// string, whereas the real SharpRaven sends a structured stack trace of frames.
        /// </summary>
        public JsonPacket Create(string project, Exception exception, SentryMessage message = null, ErrorLevel level = ErrorLevel.Error, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null)
        {
            var packet = Create(project, message ?? new SentryMessage(exception.Message), level, tags, fingerprint, extra);
            packet.Exception = new List<SentryExceptionInfo>();
            for (var e = exception; e != null; e = e.InnerException)
            {
                packet.Exception.Add(new SentryExceptionInfo { Type = e.GetType().FullName, Value = e.Message, StackTrace = e.StackTrace });
            }
            return packet;
        }
    }
}

namespace SharpRaven
{
    public interface IRavenClient
    {
        Task<string> CaptureAsync(SentryEvent @event);
    }

    public class RavenClient : IRavenClient
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly Uri _dsn;
        private readonly IJsonPacketFactory _jsonPacketFactory;
        private readonly ISentryUserFactory _sentryUserFactory;

        /// <summary>
        /// The request factory is ignored, so no HTTP request data is attached to events, as the
        /// real SharpRaven does when one is given.
        /// </summary>
        public RavenClient(string dsn, IJsonPacketFactory jsonPacketFactory = null, ISentryRequestFactory sentryRequestFactory = null, ISentryUserFactory sentryUserFactory = null)
        {
            _dsn = new Uri(dsn);
            _jsonPacketFactory = jsonPacketFactory ?? new JsonPacketFactory();
            _sentryUserFactory = sentryUserFactory;
        }

        public async Task<string> CaptureAsync(SentryEvent @event)
        {
            var project = _dsn.AbsolutePath.Trim('/');
            var packet = _jsonPacketFactory.Create(project, @event);
            packet.User = _sentryUserFactory?.Create();

            var storeUrl = $"{_dsn.Scheme}://{_dsn.Host}:{_dsn.Port}/api/{project}/store/";
            var request = new HttpRequestMessage(HttpMethod.Post, storeUrl)
            {
                Content = new StringContent(packet.ToJson(), Encoding.UTF8, "application/json")
            };
            // Only the key part of the DSN user info goes into the auth header. A secret after the
            // colon is dropped, whereas the real SharpRaven sends it as sentry_secret.
            request.Headers.TryAddWithoutValidation("X-Sentry-Auth", $"Sentry sentry_version=7, sentry_client=SharpRaven-stub, sentry_key={_dsn.UserInfo.Split(':')[0]}");
            try
            {
                using (var response = await HttpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                }
                return packet.EventID;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[SharpRaven] Sending event failed : {e.Message}");
                return null;
            }
        }
    }
}
