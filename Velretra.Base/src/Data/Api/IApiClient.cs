/*
 * Declares the upload API client contract, the JSON shape of the device info response, and the
 * window metadata sent with an upload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Model;

namespace Velretra.Data.Api
{
    public interface IApiClient
    {
        Task<DeviceInfoResult> FetchDeviceInfo(string deviceId, bool useIeConfig);

        Task<ImageURL> UploadVideo(string videoFilePath, IList<string> audioFilePaths, UploadMetadata metadata, string deviceId, bool useIeConfig, IProgress<int> progress, CancellationToken cancellationToken);
    }

    [DataContract]
    public class DeviceInfoResult
    {
        /// <summary>
        /// Maps the JSON field "long_video". If the field is absent, the property keeps its default
        /// of false.
        /// </summary>
        [DataMember(Name = "long_video")]
        public bool LongVideo { get; set; }
    }

    /// <summary>
    /// 録画終了時の前面のウィンドウ
    /// </summary>
    public class UploadMetadata
    {
        public string Title { get; set; }
        public string App { get; set; }
    }
}
