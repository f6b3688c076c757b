/*
 * Reports exceptions and messages to Sentry through a SharpRaven client whose packets have the
 * server name cleared. Each event is tagged with a device id that is made once as a random GUID,
 * saved in the setting store and read back on later calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SharpRaven;
using SharpRaven.Data;
using Velretra.Base.Setting.Store;

namespace Velretra.Error
{
    public class RandomDeviceIdUserFactory : ISentryUserFactory
    {
        private readonly ISettingStore _settingStore;

        public RandomDeviceIdUserFactory(ISettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        private string GenerateRandomDeviceId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Synchronized locks on the instance, so two concurrent first calls cannot each generate
        /// and store a different id.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public SentryUser Create()
        {            
            // Passing null as the default makes a missing stored id show up as null, which
            // triggers generation.
            var deviceId = _settingStore.LoadSentryDeviceId(null);
            if (deviceId == null)
            {
                deviceId = GenerateRandomDeviceId();
                _settingStore.StoreSentryDeviceId(deviceId);
            }

            return new SentryUser(deviceId);
        }
    }

    public class SentryErrorCollectService : IErrorCollectService
    {
        private readonly IRavenClient _ravenClient;

        public SentryErrorCollectService(string sentryDsn, ISettingStore settingStore)
        {
            // Wrapping the default factory ensures every packet built by this client goes through
            // the server-name removal.
            var jsonPacketFactory = new MyJsonPacketFactory(new JsonPacketFactory());
            _ravenClient = new RavenClient(sentryDsn, 
                jsonPacketFactory,
                null,
                new RandomDeviceIdUserFactory(settingStore)
                );
        }

        public async Task SendExceptionAsync(Exception ex)
        {
            await _ravenClient.CaptureAsync(new SentryEvent(ex));
        }

        public async Task SendMessageAsync(string message)
        {
            await _ravenClient.CaptureAsync(new SentryEvent(new SentryMessage(message)));
        }
    }
}
