/*
 * Turns a RecordedVideo into a shared URL. The video is encoded to an MP4 next to the AVI and each
 * present audio file to an MP3 next to it. All of them are then uploaded through the API client
 * with the stored device id, called through AutoProxyRetryer, which supplies the useIeConfig flag.
 * Every input and intermediate file is deleted afterwards, whether the steps succeed, fail or are
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;
using Velretra.Model;

namespace Velretra.VelretraGIF.Model.Capture
{
    /// <summary>
    /// 録画された動画をエンコードしてアップロードし、URLにする
    /// </summary>
    public class RecordedVideoUploader
    {
        /// <summary>
        /// MP3 bit rate handed to the audio encoder.
        /// </summary>
        private const int AudioBitRate = 128;

        private readonly IVideoEncoder _videoEncoder;
        private readonly IAudioEncoder _audioEncoder;
        private readonly IApiClient _apiClient;
        private readonly ISettingStore _settingStore;

        public RecordedVideoUploader(IVideoEncoder videoEncoder, IAudioEncoder audioEncoder, IApiClient apiClient, ISettingStore settingStore)
        {
            _videoEncoder = videoEncoder;
            _audioEncoder = audioEncoder;
            _apiClient = apiClient;
            _settingStore = settingStore;
        }

        public async Task<ImageURL> EncodeAndUpload(RecordedVideo video, UploadMetadata metadata, IProgress<int> encodeProgress, IProgress<int> uploadProgress, CancellationToken cancellationToken)
        {
            var videoFilePath = Path.ChangeExtension(video.VideoPath, "mp4");
            var audioFilePaths = new List<string>();
            // The list holds paths before their files exist, and null audio paths too; File.Exists
            // returns false for both, so deletion skips them.
            var tempFilePaths = new List<string> { video.VideoPath, video.SystemAudioPath, video.MicAudioPath, videoFilePath };
            try
            {
                await _videoEncoder.Encode(video, videoFilePath, encodeProgress, cancellationToken);
                // An audio source that was not recorded has a null path and is left out of
                // encoding and upload.
                foreach (var wavFilePath in new[] { video.SystemAudioPath, video.MicAudioPath }.Where(path => path != null))
                {
                    var mp3FilePath = Path.ChangeExtension(wavFilePath, "mp3");
                    // Added before encoding, so a partly written MP3 is deleted even if its encode
                    // fails.
                    tempFilePaths.Add(mp3FilePath);
                    await _audioEncoder.Encode(wavFilePath, mp3FilePath, AudioBitRate, cancellationToken);
                    audioFilePaths.Add(mp3FilePath);
                }
                // A final 100 once the audio is done, since the video encoder reports its own 100
                // before the MP3 step.
                encodeProgress?.Report(100);

                var deviceId = _settingStore.LoadVelretraId("");
                return await new AutoProxyRetryer(_settingStore).InvokeAsync(useIeConfig =>
                    _apiClient.UploadVideo(videoFilePath, audioFilePaths, metadata, deviceId, useIeConfig, uploadProgress, cancellationToken));
            }
            finally
            {
                // Runs on success and failure alike, source AVI included, so no recording is kept
                // after an upload attempt. A failed delete is only logged, so it cannot replace
                // the upload result or exception.
                foreach (var path in tempFilePaths.Where(File.Exists))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Deleting {path} failed : {e.Message}");
                    }
                }
            }
        }
    }
}
