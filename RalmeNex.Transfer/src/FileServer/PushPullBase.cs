using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using RalmeNex.Crypto.Clients;
using RalmeNex.Transfer.Clients;
using RalmeNex.Transfer.FileServer.Configuration;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// What a pusher and a puller share, from their common settings: a crypto registration with the
    /// listener at listenerUrl under the job's name (the listener context and the registration
    /// context), renewed every registrationTimerInterval, and a run every timerInterval, skipped
    /// while the last one is still going. A disabled job does neither.
    /// </summary>
    public abstract class PushPullBase
    {
        private static ILog _log = LogManager.GetLogger(typeof(PushPullBase));

        private readonly PushPullBaseConfigurationElement _config;
        private Timer _timer = null;
        private int _running = 0;

        protected PushPullBase(PushPullBaseConfigurationElement config)
        {
            _config = config;
            Name = config.Name;
            CryptoClient = new AsyncProtobufCryptoClient(config.ListenerUrl);

            // Requests go out in protobuf, so the model is set up as the listener sets it up.
            FileServerV2.Dto.FileServerService.SetupProtobufSerializers(false);
            CryptoV2.Dto.CryptoHostService.SetupProtobufSerializers(false);
            CryptoV2.Dto.EncryptionService.SetupProtobufSerializers(true);
        }

        public string Name { get; private set; }

        protected AsyncProtobufCryptoClient CryptoClient { get; private set; }

        public void Start()
        {
            if (!_config.Enabled)
            {
                if (_log.IsInfoEnabled) _log.InfoFormat("[{0}] is disabled.", Name);
                return;
            }
            CryptoClient.Register(Name, _config.RegistrationTimerInterval, RalmeNex.Utilities.HostName, _config.TimerInterval);
            _timer = new Timer(tick, null, _config.TimerInterval, _config.TimerInterval);
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
                CryptoClient.UnregisterBlocking(Name);
            }
        }

        /// <summary>
        /// A transfer agent for the listener, in the listener context named after this job.
        /// Requests that it encrypts go to the listener whose public key hash is given.
        /// </summary>
        protected AsyncProtobufTransferAgent CreateAgent(string listenerKeyHash)
        {
            return new AsyncProtobufTransferAgent(_config.ListenerUrl, listenerKeyHash, false)
            {
                Context = Name,
                TransferContext = new TransferContext { Context = Name }
            };
        }

        /// <summary>
        /// Runs the transfer of each item, at most maxConcurrentTransfers at once.
        /// </summary>
        protected Task ForEachConcurrently<T>(IEnumerable<T> items, Func<T, Task> transfer)
        {
            var slots = new SemaphoreSlim(_config.MaxConcurrentTransfers);
            return Task.WhenAll(items.Select(async item =>
            {
                await slots.WaitAsync();
                try
                {
                    await transfer(item);
                }
                finally
                {
                    slots.Release();
                }
            }));
        }

        protected abstract Task Run();

        private async void tick(object state)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }
            try
            {
                await Run();
            }
            catch (Exception e)
            {
                _log.Error(string.Format("[{0}] failed.", Name), e);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }
    }
}
