/*
 * Client side of the crypto registration exchange: a protobuf service client that registers this
 * host's public key with a remote agent, keeps the agent's returned key as its known peer, and
 * later unregisters. The async Register builds a Registration request and sends it through PostIt,
 * which turns the callback-style PostAsync into an awaitable and raises an error when the agent
 * reports failure. Every step moves RegistrationState, and its setter notifies listeners. The void
 * Register overload stores its settings in fields and starts a timer whose callback repeats the
 * async Register with them. RegisterAndExchangeKeys reuses those same fields, and both unregister
 * methods stop that timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeNex.Crypto;
using RalmeNex.CryptoV2;
using RalmeNex.CryptoV2.Dto;
using RalmeNex.Rpc;
using ServiceStack.Plugins.ProtoBuf;

namespace RalmeNex.Crypto.Clients
{
    public class AsyncProtobufCryptoClient : ProtoBufServiceClient, IAsyncCryptoClient
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(AsyncProtobufCryptoClient));
        /// <summary>
        /// Unregister only sends anything while the state is Registered, so this initial value
        /// makes an early Unregister a no-op that returns true.
        /// </summary>
        private RegistrationStates _registrationState = RegistrationStates.Unregsitered;
        /// <summary>
        /// Created by the first call to the periodic Register overload and reused afterwards; while
        /// it is null, the unregister methods have no timer to stop.
        /// </summary>
        private Timer _timer = null;
        /// <summary>
        /// These four fields are written only by the periodic Register overload and read by the
        /// timer callback and RegisterAndExchangeKeys. Until that overload runs they keep these
        /// defaults, so an early RegisterAndExchangeKeys sends a null context-free empty host name
        /// and zero frequencies.
        /// </summary>
        private string _registrationContext = null;
        private TimeSpan _registrationFrequency = TimeSpan.Zero;
        private TimeSpan _fileTransferFrequency = TimeSpan.Zero;
        private string _hostName = string.Empty;

        public AsyncProtobufCryptoClient(string url)
            : base(url)
        { }

        public AsyncProtobufCryptoClient(string syncReplyBaseUri, string asyncOneWayBaseUri)
            : base(syncReplyBaseUri, asyncOneWayBaseUri)
        { }

        public RegistrationStates RegistrationState
        {
            get { return _registrationState; }
            // Every assignment logs and notifies, even when the value is unchanged. Listeners are
            // called one at a time from the invocation list, so a listener that throws is logged
            // and the rest still hear the change.
            private set
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Changing registration state from [{0}] to [{1}].", _registrationState, value);
                }
                _registrationState = value;
                if (RegistrationChanged != null)
                {
                    RegistrationStateChangeHandler listener = null;
                    foreach (Delegate l in RegistrationChanged.GetInvocationList())
                    {
                        try
                        {
                            // Assigned before the call so that the error log below can name the
                            // listener that threw.
                            listener = (RegistrationStateChangeHandler)l;
                            listener(this, new RegistrationStateChangeEventArgs(_registrationState));
                        }
                        catch (Exception ex)
                        {
                            if (_log.IsErrorEnabled)
                            {
                                _log.Error(String.Format("RegistrationStateChangeHandler could not raise event to listener: {0}", listener), ex);
                            }
                        }
                    }
                }
            }
        }

        public event RegistrationStateChangeHandler RegistrationChanged;

        /// <summary>
        /// One registration round trip. It returns true only when the agent replies with a
        /// non-blank public key; a transport failure or an agent-reported failure is caught and
        /// logged and gives false, and a null or keyless reply also ends in Failed.
        /// </summary>
        public async Task<bool> Register(string context, string hostName, TimeSpan registrationFrequency, TimeSpan fileTransferFrequency)
        {
            Registration request = new Registration();
            request.RegistrationContext = context;
            // Sends this host's public key and its hash; the hash is what RequestProtector uses to
            // look a sender up in PeerKeys.
            request.PublicKeyXML = ServiceLocator.KeySet.PublicKeyXML;
            request.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash;
            // A fresh GUID on every call, separate from the caller-supplied RegistrationContext.
            request.Context = Guid.NewGuid().ToString();
            request.HostName = hostName;
            request.RegistrationFrequency = registrationFrequency;
            request.FileTransferFrequency = fileTransferFrequency;

            // Set before sending, so listeners see Registering while the call is in flight.
            RegistrationState = RegistrationStates.Registering;

            // PostIt's task faults when the post fails or the agent's ProcessStatus is
            // unsuccessful; the await below turns both cases into Failed and a false result.
            var _tcs = PostIt<CryptoV2.Dto.RegistrationResponse, TaskCompletionSource<CryptoV2.Dto.RegistrationResponse>>(request);
            try
            {
                await _tcs;
            }
            catch (Exception e)
            {
                if (_log.IsErrorEnabled)
                {
                    _log.Error("Registration failed.", e);
                }
                RegistrationState = RegistrationStates.Failed;
                return false;
            }
                CryptoV2.Dto.RegistrationResponse response = null;

                if (_tcs.IsFaulted)
                {
                    RegistrationState = RegistrationStates.Failed;
                    throw _tcs.Exception;
                }
                if (_tcs.IsCanceled)
                {
                    RegistrationState = RegistrationStates.Failed;
                    throw new TaskCanceledException();
                }

                if (_tcs.IsCompleted)
                {
                    // The outer task yields the completion source, whose own task already finished
                    // inside PostIt, so reading Result here does not block.
                    response = _tcs.Result.Task.Result;
                    if (response != null)
                    {
                        // A reply whose key is null, empty or only whitespace counts as a failure,
                        // even though the call itself succeeded.
                        if (string.IsNullOrEmpty(response.PublicKeyXML) || string.IsNullOrWhiteSpace(response.PublicKeyXML))
                        {
                            RegistrationState = RegistrationStates.Failed;
                        }
                        else
                        {
                            PeerCommunicationState peerState = new PeerCommunicationState(response.PublicKeyXML, 0, BaseUri,
                                request.RegistrationContext, request.HostName, request.RegistrationFrequency, request.FileTransferFrequency);
                            // Clearing before adding drops the peers from earlier registrations.
                            // RequestProtector rejects any hash that is not in PeerKeys, so after
                            // this it no longer accepts messages signed by those peers.
                            ServiceLocator.KeySet.PeerKeys.Clear();
                            ServiceLocator.KeySet.PeerKeys.TryAdd(response.PublicKeyHash, peerState);
                            
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("Cleared internal peers and added new peer registration with key: [{0}] and context [{1}] and hostname [{2}]", response.PublicKeyHash, request.RegistrationContext, request.HostName);
                            }
                            RegistrationState = RegistrationStates.Registered;
                        }
                    }
                    else
                    {
                        RegistrationState = RegistrationStates.Failed;
                    }

                }
                // The result is read back from the state. For example, a reply with a blank key
                // leaves the state at Failed, so the method returns false.
                return RegistrationState == RegistrationStates.Registered;
        }

        /// <summary>
        /// Sends an unregistration only from Registered. From any other state nothing is sent and
        /// the result only reflects the current state: true if it is already Unregsitered, false if
        /// it is Failed or Registering.
        /// </summary>
        public async Task<bool> Unregister(string context)
        {
            if (RegistrationState == RegistrationStates.Registered)
            {
                UnRegistration request = new UnRegistration();
                request.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash;
                request.RegistrationContext = context;
                request.CallingContext = new CallContext();
                // Remembered so that a failed attempt puts the client back to Registered instead
                // of leaving it in Unregsitering.
                RegistrationStates originalState = RegistrationState;
                RegistrationState = RegistrationStates.Unregsitering;

                var _tcs = PostIt<CryptoV2.Dto.UnRegistrationResponse, TaskCompletionSource<CryptoV2.Dto.UnRegistrationResponse>>(request);
                try
                {
                    await _tcs;
                }
                catch (Exception e)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.Error("UnRegistration failed.", e);
                    }
                    RegistrationState = originalState;
                    return false;
                }

                CryptoV2.Dto.UnRegistrationResponse response = null;

                if (_tcs.IsFaulted)
                {
                    RegistrationState = originalState;
                    throw _tcs.Exception;
                }
                if (_tcs.IsCanceled)
                {
                    RegistrationState = originalState;
                    throw new TaskCanceledException();
                }

                if (_tcs.IsCompleted)
                {
                    response = _tcs.Result.Task.Result;
                    if (response != null)
                    {
                        // Any non-null response counts as success; its contents are not examined.
                        // The periodic registration stops too, until Register starts it again.
                        RegistrationState = RegistrationStates.Unregsitered;
                        if (_timer != null) _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    else
                    {
                        RegistrationState = originalState;
                    }
                }
            }
            

            return RegistrationState == RegistrationStates.Unregsitered;
        }

        public bool UnregisterBlocking(string context)
        {
            var flag = false;
            try
            {
                // Blocking variant for callers that cannot await, for example during shutdown.
                // Returns true once Post comes back without throwing, whatever the response holds;
                // then the periodic registration stops too, until Register starts it again.
                if (RegistrationState == RegistrationStates.Registered)
                {
                    UnRegistration request = new UnRegistration();
                    request.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash;
                    request.RegistrationContext = context;
                    request.CallingContext = new CallContext();
                    RegistrationStates originalState = RegistrationState;
                    // Nothing later in this method assigns the state again, so it stays
                    // Unregsitering after the call whether the post succeeds or throws.
                    RegistrationState = RegistrationStates.Unregsitering;
                    
                    // Post is the synchronous call and blocks the calling thread until the agent
                    // replies.
                    var response = Post<CryptoV2.Dto.UnRegistrationResponse>(request);
                    if (_timer != null) _timer.Change(Timeout.Infinite, Timeout.Infinite);

                    flag = true;
                }
            }
            catch (Exception ex)
            {
                if (_log.IsErrorEnabled)
                {
                    _log.Error(ex);
                }
            }

            return flag;
        }

        /// <summary>
        /// Registration exchanges the public keys: this registers once with the settings of the last
        /// periodic registration.
        /// </summary>
        public Task<bool> RegisterAndExchangeKeys(string context)
        {
            return Register(context, _hostName, _registrationFrequency, _fileTransferFrequency);
        }

        /// <summary>
        /// Starts or restarts periodic registration. Note the parameter order differs from the
        /// async overload: the frequency comes before the host name. Calling it again replaces the
        /// stored settings and reschedules the same timer.
        /// </summary>
        public void Register(string context, TimeSpan registrationFrequency, string hostName, TimeSpan fileTransferFrequency)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Starting registration process with context [{0}]...", context);
            }
            _registrationContext = context;
            _registrationFrequency = registrationFrequency;
            _fileTransferFrequency = fileTransferFrequency;
            _hostName = hostName;
            if (_timer == null)
            {
                _timer = new Timer(this._register);
            }
            // A due time of zero runs the first registration at once on a thread-pool thread, then
            // once every registrationFrequency. With a frequency of zero the timer fires only
            // once.
            _timer.Change(new TimeSpan(0, 0, 0), _registrationFrequency);

        }

        /// <summary>
        /// Timer callback matching the void TimerCallback signature. The bool from Register is
        /// awaited and discarded, and each tick reads whatever settings are stored at that moment.
        /// Because the timer does not wait for the callback, a registration still in flight can
        /// overlap the next tick.
        /// </summary>
        private async void _register(object sender)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Timer expired, registering...");
            }
            var task = Register(_registrationContext, _hostName, _registrationFrequency, _fileTransferFrequency);
            await task;
        }


        /// <summary>
        /// Adapts the callback-based PostAsync to a task: the success callback completes the source
        /// and the error callback faults it. After the wait, a fault is rethrown as its
        /// AggregateException, and a reply whose ProcessStatus is not successful becomes an
        /// exception carrying the agent's message. As a result, callers get a completed source only
        /// for a successful or null reply, and its task has already finished.
        /// </summary>
        private async Task<TaskCompletionSource<T>> PostIt<T, U>(ReturnableRequest<T> request)
            where T : Response
        {
            var tcs = new TaskCompletionSource<T>();
            this.PostAsync(request, (response) => tcs.SetResult(response), 
                (response, e) => tcs.SetException(e));
            var t = tcs.Task;
            try
            {
                // This catch only logs; the checks below decide whether to throw.
                await t;
            }catch(Exception e)
            {
                if (_log.IsErrorEnabled)
                {
                    _log.Error("Registration failed.", e);
                }
            }
            if (t.IsFaulted)
            {
                throw t.Exception;
            }
            if (t.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (t.IsCompleted)
            {       
                var response = t.Result;
                if (response != null)
                {
                    if (response.ProcessStatus.IsSuccessful == false)
                    {
                        throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }
            }
            return tcs;

        }

    }

    /// <summary>
    /// Carries the state the client had just moved to when the event was raised.
    /// </summary>
    public class RegistrationStateChangeEventArgs : EventArgs
    {
        private RegistrationStates _state;

        public RegistrationStateChangeEventArgs(RegistrationStates state)
        {
            _state = state;
        }

        public RegistrationStates RegistrationState
        {
            get { return _state; }
        }
    }
}
