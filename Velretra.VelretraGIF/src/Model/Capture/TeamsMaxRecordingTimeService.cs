/*
 * Supplies a fixed maximum recording time of 60.1 seconds and fetches nothing.
 */
using System;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class TeamsMaxRecordingTimeService : IMaxRecordingTimeService
    {
        private static readonly TimeSpan MaxRecordingTimeForLongRecording = TimeSpan.FromSeconds(60) + TimeSpan.FromMilliseconds(100);

        private readonly ISettingStore _settingStore;

        public TeamsMaxRecordingTimeService(ISettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        /// <summary>
        /// Returns an already completed task, so awaiting it never waits.
        /// </summary>
        public Task StartFetchingContractInfoIfNeeded()
        {
            return Task.FromResult(0);
        }

        public TimeSpan GetMaxRecordingTime()
        {
            return MaxRecordingTimeForLongRecording;
        }
    }
}
