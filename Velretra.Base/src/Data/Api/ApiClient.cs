/*
 * Sends HTTP requests to an API whose base URL comes from the setting store: a GET for device info
 * and a multipart POST of a recorded video with its audio files and metadata. Each call builds its
 * own HttpClient, with proxy use following the caller's flag, and disposes it along with the
 * response. ReadJson throws FailHttpStatusException on a non-success status and otherwise
 * deserializes the body with DataContractJsonSerializer. The upload buffers the whole form in
 * memory and wraps it in ProgressContent, which writes it in chunks and reports the percentage
 * sent after each chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.Model;

namespace Velretra.Data.Api
{
    public class ApiClient : IApiClient
    {
        /// <summary>
        /// Each chunk write is followed by one progress report. For example, a 204800-byte body is
        /// sent as writes of 65536, 65536, 65536 and 8192 bytes, reporting 32, 64, 96 and 100.
        /// </summary>
        private const int UploadChunkSize = 64 * 1024;

        private readonly ISettingStore _settingStore;

        public ApiClient(ISettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        /// <summary>
        /// The device id is escaped into the query string. GetApiBaseUrl throws before any request
        /// if no base URL is set.
        /// </summary>
        public async Task<DeviceInfoResult> FetchDeviceInfo(string deviceId, bool useIeConfig)
        {
            using (var client = CreateHttpClient(useIeConfig))
            using (var response = await client.GetAsync(GetApiBaseUrl() + "/device_info?device_id=" + Uri.EscapeDataString(deviceId)))
            {
                return await ReadJson<DeviceInfoResult>(response);
            }
        }

        /// <summary>
        /// Every file is read fully into memory while the form is built, so a missing file throws
        /// before anything is sent. Each audio file is added under the same "audio" field, and an
        /// empty list adds no audio parts. A null metadata or device id sends empty strings.
        /// </summary>
        public async Task<ImageURL> UploadVideo(string videoFilePath, IList<string> audioFilePaths, UploadMetadata metadata, string deviceId, bool useIeConfig, IProgress<int> progress, CancellationToken cancellationToken)
        {
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new ByteArrayContent(File.ReadAllBytes(videoFilePath)), "video", Path.GetFileName(videoFilePath));
                foreach (var audioFilePath in audioFilePaths)
                {
                    form.Add(new ByteArrayContent(File.ReadAllBytes(audioFilePath)), "audio", Path.GetFileName(audioFilePath));
                }
                form.Add(new StringContent(metadata?.Title ?? ""), "title");
                form.Add(new StringContent(metadata?.App ?? ""), "app");
                form.Add(new StringContent(deviceId ?? ""), "device_id");

                // The form is serialized to bytes first so that its length is known and progress
                // can be counted in bytes. The content type is copied over because it carries the
                // multipart boundary the form generated.
                var content = new ProgressContent(await form.ReadAsByteArrayAsync(), progress, cancellationToken);
                content.Headers.ContentType = form.Headers.ContentType;

                using (var client = CreateHttpClient(useIeConfig))
                using (var response = await client.PostAsync(GetApiBaseUrl() + "/upload", content, cancellationToken))
                {
                    var result = await ReadJson<UploadResult>(response);
                    return new ImageURL(result.Url, result.Token);
                }
            }
        }

        private string GetApiBaseUrl()
        {
            var apiBaseUrl = _settingStore.LoadApiBaseUrl();
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                throw new InvalidOperationException("ApiBaseUrl is not set in " + SettingStore.DefaultFilePath);
            }
            return apiBaseUrl.TrimEnd('/');
        }

        /// <summary>
        /// The 10-minute timeout also limits how long a large upload may take.
        /// </summary>
        private static HttpClient CreateHttpClient(bool useIeConfig)
        {
            // UseProxy で Proxy が null なら、システム（IE）のプロキシ設定が使われる
            return new HttpClient(new HttpClientHandler { UseProxy = useIeConfig }) { Timeout = TimeSpan.FromMinutes(10) };
        }

        /// <summary>
        /// The body is read as a string before the status check so that an error body can be
        /// attached to the exception.
        /// </summary>
        private static async Task<T> ReadJson<T>(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new FailHttpStatusException(response.StatusCode, response.ReasonPhrase, body);
            }
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(body)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }

        [DataContract]
        private class UploadResult
        {
            [DataMember(Name = "url")]
            public string Url { get; set; }

            [DataMember(Name = "token")]
            public string Token { get; set; }
        }

        private class ProgressContent : HttpContent
        {
            private readonly byte[] _data;
            private readonly IProgress<int> _progress;
            private readonly CancellationToken _cancellationToken;

            public ProgressContent(byte[] data, IProgress<int> progress, CancellationToken cancellationToken)
            {
                _data = data;
                _progress = progress;
                _cancellationToken = cancellationToken;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                // An empty buffer skips the loop and reports nothing.
                for (var offset = 0; offset < _data.Length; offset += UploadChunkSize)
                {
                    var count = Math.Min(UploadChunkSize, _data.Length - offset);
                    await stream.WriteAsync(_data, offset, count, _cancellationToken);
                    // The product is computed in long because offset + count times 100 would
                    // overflow int for bodies above about 21 million bytes.
                    _progress?.Report((int)((offset + count) * 100L / _data.Length));
                }
            }

            /// <summary>
            /// Returning the buffer length lets HttpClient send a Content-Length header instead of
            /// chunked encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = _data.Length;
                return true;
            }
        }
    }
}
