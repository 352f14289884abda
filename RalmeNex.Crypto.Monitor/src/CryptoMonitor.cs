/*
 * Watches endpoint registrations for one context by comparing the registrations it expects against
 * the ones it has actually seen. The CryptoHost raises registration and unregistration events,
 * which are queued and then handled one at a time by a background loop started in Start. For each
 * event the loop adds unknown contexts to the expected list, updates the matching active entry,
 * sends a heartbeat to the master for registrations, and rewrites the active JSON file. A timer
 * separately walks the expected list and produces notification messages for endpoints that have
 * been silent or unregistered longer than the notification interval.
 */
using RalmeNex.Administration.Dto;
using RalmeNex.Crypto.Configuration;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ServiceStack.ServiceClient.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeNex.Crypto.Monitor
{
    /// <summary>
    /// Dispose releases only the timer; it does not call Stop and does not detach from the host's
    /// events.
    /// </summary>
    public class CryptoMonitor : ICryptoMonitor, IDisposable
    {
        #region Fields
        private static ILog _log = LogManager.GetLogger(typeof(CryptoMonitor));

        /// <summary>
        /// Application setting holding the URL of the master that heartbeats go to.
        /// </summary>
        public const string HeartbeatUrlSettingName = "jaguar.cryptomonitor.heartbeaturl";

        /// <summary>
        /// Loaded from config.ExpectedRegistrationsFile in the constructor; the processing loop
        /// adds contexts it has not seen before and saves the list back.
        /// </summary>
        private ExpectedRegistrations _expectedRegistrations = null;
        /// <summary>
        /// Keyed by Registration, whose equality compares the context ignoring case plus the state,
        /// so one context under two states gives two keys. The timer thread reads it and the
        /// processing loop writes it.
        /// </summary>
        private ConcurrentDictionary<Registration, ActiveRegistration> _activeRegistrations = new ConcurrentDictionary<Registration, ActiveRegistration>();
        /// <summary>
        /// Queue between the host's event handlers, which produce, and the single loop in Start,
        /// which consumes; Take blocks the loop until an event arrives, so the handlers return at
        /// once.
        /// </summary>
        private BlockingCollection<RegistrationEventArgs> _registrationProcssor = new BlockingCollection<RegistrationEventArgs>();
        /// <summary>
        /// Created by the processing task itself, disposed when its loop exits, and cancelled by
        /// Stop.
        /// </summary>
        private CancellationTokenSource _cts = null;
        /// <summary>
        /// Set true inside the processing task rather than in Start's locked block, and reset when
        /// the loop exits; the timer callback does nothing while it is false.
        /// </summary>
        private bool _started = false;
        /// <summary>
        /// Guards the double-checked test of _started in Start and Stop.
        /// </summary>
        private object _startingLock = new object();
        /// <summary>
        /// Serialises reading and writing of the active registrations file between the timer thread
        /// and the processing loop.
        /// </summary>
        private object _persistLock = new object();
        private Timer _timerRegistrationStateCheck = null;
        #endregion

        #region Constructor
        /// <summary>
        /// All three arguments are required; an empty context string is rejected the same way as
        /// null.
        /// </summary>
        public CryptoMonitor(CryptoHost service, string registationContext, RegistrationMonitorConfigurationElement config)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            if (string.IsNullOrEmpty(registationContext))
            {
                throw new ArgumentNullException("registationContext");
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (_log.IsDebugEnabled) { _log.DebugFormat("Monitor created for context: [{0}]", registationContext); }

            CreationDate = DateTime.Now;
            this.CryptoHost = service;
            RegistrationContext = registationContext;
            MonitorConfig = config;

            // Expected registrations are loaded before the active ones so the loop below can fill
            // in any gaps.
            _expectedRegistrations = new ExpectedRegistrations(config.ExpectedRegistrationsFile);
            _expectedRegistrations.Hydrate();

            // Restores active registrations saved by an earlier run; a missing or unreadable file
            // leaves the dictionary empty.
            Hydrate(config.ActiveRegistrationsFile);

            // Make sure all expected have an active registrations and
            //  that they are in the correct state.
            foreach (var expected in _expectedRegistrations.Registrations)
            {
                ActiveRegistration active = null;
                // An expected entry with no saved active counterpart gets a fresh
                // ActiveRegistration, so the state check finds an entry for every expected
                // registration present at construction.
                if (!_activeRegistrations.TryGetValue(expected, out active))
                {
                    active = new ActiveRegistration(expected);
                    _activeRegistrations.TryAdd(expected, active);
                }
            }

            // The handlers only enqueue, so subscribing before Start is harmless: events wait in
            // the queue until the loop takes them.
            this.CryptoHost.RegisteredEvent += _service_RegisteredEvent;
            this.CryptoHost.UnRegisteredEvent += _service_UnRegisteredEvent;

            if (_timerRegistrationStateCheck == null)
            {
                // Created without a due time, so it does not fire until Change is called below.
                _timerRegistrationStateCheck = new Timer(RegistrationStateCheck);
            }

            if (_log.IsDebugEnabled) { _log.DebugFormat("Starting timer with [{0}] minute interval.", this.MonitorConfig.StateCheckInterval); }

            // A due time of zero runs the first check at once. Because the processing task sets
            // _started, a check that runs before that task starts is skipped. Start calls Change
            // again with the same values.
            _timerRegistrationStateCheck.Change(new TimeSpan(0, 0, 0), this.MonitorConfig.StateCheckInterval);

            Start();
        }
        #endregion

        #region Properties
        public string RegistrationContext { get; set; }
        public DateTime CreationDate { get; private set; }
        public CryptoHost CryptoHost { get; private set; }
        /// <summary>
        /// Set each time Start actually begins; quoted in the message for an expected endpoint that
        /// has no active entry.
        /// </summary>
        public DateTime MonitoringStated { get; private set; }

        private RegistrationMonitorConfigurationElement MonitorConfig { get; set; }
        #endregion

        #region Methods

        #region Event callbacks
        /// <summary>
        /// Check the active registrations against the expected registrations and dis/reobstain any state changes.
        /// </summary>
        /// <param name="sender"></param>
        private void RegistrationStateCheck(object sender)
        {
            try
            {
                // _started being true means the processing loop is running.
                if (_started)
                {
                    if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Checking Registration State...", RegistrationContext); }

                    NotificationMessage message = null;
                    bool shouldPersist = false;
                    foreach (var expectedRegistration in _expectedRegistrations.Registrations)
                    {
                        message = null;
                        // Only Active and Pending entries are checked; Ignore and Unknown entries
                        // are skipped.
                        switch (expectedRegistration.RegistraionState)
                        {
                            case RegistrationStates.Active:

                                message = CheckActiveRegistrations(expectedRegistration);
                                break;

                            case RegistrationStates.Ignore:
                                break;

                            case RegistrationStates.Pending:
                                message = CheckActiveRegistrations(expectedRegistration);
                                break;

                            case RegistrationStates.Unknown:
                                break;

                        }

                        // Any non-null message triggers a single file write after the whole pass,
                        // including the message for an endpoint with no active entry.
                        if (message != null) { shouldPersist = true; }
                    }

                    if (shouldPersist) { Persist(MonitorConfig.ActiveRegistrationsFile); }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the timer keeps firing on later ticks.
                if (_log.IsErrorEnabled) { _log.ErrorFormat("[{0}] Error checking registration state... [{1}]", RegistrationContext, e); }
            }
        }

        /// <summary>
        /// Returns null while the endpoint is within the interval and a message otherwise. Messages
        /// for endpoints that have an active entry are also appended to that entry's
        /// NotificationMessages. Each pass past the interval therefore adds another message.
        /// </summary>
        private NotificationMessage CheckActiveRegistrations(Registration expectedRegistration)
        {
            NotificationMessage message = new NotificationMessage();

            ActiveRegistration active = null;
            if (_activeRegistrations.TryGetValue(expectedRegistration, out active))
            {
                if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Checking active registration from context: [{1}]", RegistrationContext, active.Context); }

                //  Ensure that if unregistered it is not outside monitoring notification interval.

                if (active.Unregistered > active.LastHeardFrom && DateTime.Now - active.Unregistered >= MonitorConfig.NotificationInterval)
                {
                    // The unregistration counts only if it is later than LastHeardFrom. Example:
                    // interval 15 minutes, LastHeardFrom 09:58, Unregistered 10:00. At 10:20, 20
                    // minutes is at least 15, so this message is produced. At 10:10 only 10
                    // minutes have passed, so the next test runs; 12 minutes since LastHeardFrom
                    // is under 15, so null is returned.
                    message.Message = string.Format("Endpoint [{0}] with IP [{1}] unregistered at [{2}]{3}Details: [{4}].",
                        active.Context,
                        active.PreviousPeerCommunicationState.IPAddress.ToString(),
                        active.Unregistered, Environment.NewLine,
                        active.PreviousPeerCommunicationState.ToString());

                    if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Notification Message: [{1}]", RegistrationContext, message.Message); }

                    active.NotificationMessages.Add(message);
                    return message;
                }
                else if (DateTime.Now - active.LastHeardFrom >= MonitorConfig.NotificationInterval)
                {
                    // Reached when the first test fails; fires once LastHeardFrom is at least one
                    // interval old. A null previous state is shown as UNKNOWN.
                    message.Message = string.Format("Endpoint [{0}] with IP [{1}] last heard from at [{2}]{3}Details: [{4}].",
                        active.Context,
                        active.PreviousPeerCommunicationState != null ? active.PreviousPeerCommunicationState.IPAddress.ToString() : "UNKNOWN",
                        active.LastHeardFrom, Environment.NewLine,
                        active.PreviousPeerCommunicationState != null ? active.PreviousPeerCommunicationState.ToString() : "UNKNOWN");

                    if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Notification Message: [{1}]", RegistrationContext, message.Message); }

                    active.NotificationMessages.Add(message);
                    return message;
                }
            }
            else
            {
                // No active entry matches both the context and the state. The message is returned
                // so the caller persists, but it is not stored on any entry.
                message.Message = string.Format("Endpoint [{0}] with state [{1}] has not reported since the monitoring started at [{2}].",
                        expectedRegistration.Context, expectedRegistration.RegistraionState, MonitoringStated);
                return message;
            }

            // Within the interval, so there is nothing to report.
            return null;
        }

        /// <summary>
        /// Handles registration events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _service_UnRegisteredEvent(object sender, RegistrationEventArgs e)
        {
            // Only enqueues, so the raising thread is never held up by heartbeat calls or file
            // writes; both kinds of event share one queue and are handled in arrival order.
            _registrationProcssor.Add(e);
        }

        /// <summary>
        /// Handles registration events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void _service_RegisteredEvent(object sender, RegistrationEventArgs args)
        {
            // Same queue as unregistrations, so a registration and a later unregistration for one
            // context are applied in that order.
            _registrationProcssor.Add(args);
        }
        #endregion

        #region Monitoring
        /// <summary>
        /// Returns at once; the loop itself runs on a task started with Task.Factory.StartNew.
        /// </summary>
        public void Start()
        {
            if (!_started)
            {
                lock (_startingLock)
                {
                    if (!_started)
                    {
                        MonitoringStated = DateTime.Now;
                        if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Starting timer with [{1}] minute interval.", RegistrationContext, this.MonitorConfig.StateCheckInterval); }

                        // Re-arms the timer that Stop disables, so a restart after Stop resumes
                        // the state checks.
                        _timerRegistrationStateCheck.Change(new TimeSpan(0, 0, 0), this.MonitorConfig.StateCheckInterval);

                        Task task = Task.Factory.StartNew(() =>
                        {
                            if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Starting monitor.", RegistrationContext); }

                            _started = true;

                            // A source left behind by an earlier loop is disposed before a new one
                            // is created.
                            if (_cts != null)
                            {
                                _cts.Dispose();
                                _cts = null;
                            }

                            _cts = new CancellationTokenSource();
                            RegistrationEventArgs args = null;

                            // Cancellation is checked only between events, so after Stop the loop
                            // ends once the next event has been taken and handled.
                            while (!_cts.Token.IsCancellationRequested)
                            {
                                //
                                // Wait for a registration event to process.
                                //

                                args = _registrationProcssor.Take();

                                if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Processing Registration Event from context: [{1}] registred: [{2}]", RegistrationContext, args.RegistrationContext, args.Registered); }

                                //
                                // Am I expecting this registation ?
                                //

                                Registration currentExpected = _expectedRegistrations.IsExpected(args.RegistrationContext);
                                // IsExpected returns null for an unknown context. The context is
                                // then added as Pending for a registration or as Ignore for an
                                // unregistration, saved, and looked up again so currentExpected
                                // carries the stored state.
                                if (currentExpected == null)
                                {
                                    //
                                    // Log and add the registration to the expected list set to either pending or be ignored and return.
                                    //

                                    _expectedRegistrations.AddRegistration(args.RegistrationContext, args.Registered ? RegistrationStates.Pending : RegistrationStates.Ignore);
                                    _expectedRegistrations.Persist();
                                    currentExpected = _expectedRegistrations.IsExpected(args.RegistrationContext);
                                }

                                //
                                // Update the active registations.
                                //

                                ActiveRegistration currentActive = null;
                                // The lookup uses the key made of context and state, so an
                                // expected entry whose state differs from the saved active entry
                                // falls into the else branch.
                                if (_activeRegistrations.TryGetValue(currentExpected, out currentActive))
                                {
                                    if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Updating original registration from context: [{2}] registred: [{3}] {1}From: [{4}]{1}To:   [{5}] ", RegistrationContext, Environment.NewLine, args.RegistrationContext, args.Registered, currentActive.PeerCommunicationState != null ? currentActive.PeerCommunicationState.ToString() : "NOT SET", args.PeerCommunicationState.ToString()); }

                                    if (args.Registered)
                                    {
                                        // When DownStarted is set, the heartbeat goes out before
                                        // the new state is applied. Restarted, which is
                                        // DownStarted.HasValue, is therefore reported as true, and
                                        // the request is built from the state held before this
                                        // event. The state is updated afterwards even if the
                                        // heartbeat fails.
                                        if (currentActive.DownStarted.HasValue)
                                        {
                                            try
                                            {
                                                var task2 = SendHeartbeat(currentActive);
                                                // Wait blocks the loop until the master answers and
                                                // rethrows a failure wrapped in an
                                                // AggregateException, which the catch logs.
                                                task2.Wait();

                                                if (task2.IsFaulted)
                                                {
                                                    _log.Error("Failure while sending heartbeat: ", task2.Exception.InnerException);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                _log.Error("Failure while sending heartbeat: ", e);
                                            }

                                            currentActive.SetPeerCommunicationState(args.PeerCommunicationState, args.Registered);
                                        }
                                        else
                                        {
                                            // Otherwise the event's state is recorded first, so
                                            // the heartbeat is built after this event has been
                                            // applied.
                                            currentActive.SetPeerCommunicationState(args.PeerCommunicationState, args.Registered);

                                            try
                                            {
                                                var task2 = SendHeartbeat(currentActive);
                                                task2.Wait();

                                                if (task2.IsFaulted)
                                                {
                                                    _log.Error("Failure while sending heartbeat: ", task2.Exception.InnerException);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                _log.Error("Failure while sending heartbeat: ", e);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An unregistration only updates the state; no heartbeat
                                        // is sent.
                                        currentActive.SetPeerCommunicationState(args.PeerCommunicationState, args.Registered);
                                    }
                                }
                                else
                                {
                                    // No active registration for this context yet.

                                    currentActive = new ActiveRegistration(currentExpected);
                                    // A new entry is given this event's state before it is added,
                                    // so the heartbeat below has a state to read.
                                    currentActive.SetPeerCommunicationState(args.PeerCommunicationState, args.Registered);
                                    // If TryAdd fails, the new entry is discarded and no heartbeat
                                    // is sent.
                                    if (_activeRegistrations.TryAdd(currentExpected, currentActive))
                                    {
                                        if (_log.IsDebugEnabled)
                                        {
                                            _log.DebugFormat("[{0}] Adding new registration from context: [{2}] registred: [{3}] {1}[{4}]", RegistrationContext, Environment.NewLine, args.RegistrationContext, args.Registered, currentActive.PeerCommunicationState != null ? currentActive.PeerCommunicationState.ToString() : "NOT SET");
                                        }

                                        try
                                        {
                                            // Inform the endpoint it's being monitored so it can increase the HB.
                                            var task2 = SendHeartbeat(currentActive);
                                            task2.Wait();

                                            if (task2.IsFaulted)
                                            {
                                                _log.Error("Failure while sending heartbeat: ", task2.Exception.InnerException);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            _log.Error("Failure while sending heartbeat: ", e);
                                        }
                                    }
                                    else
                                    {
                                        if (_log.IsDebugEnabled)
                                        {
                                            _log.DebugFormat("[{0}] Failed to add new registration from context: [{2}] registred: [{3}] {1}[{4}]", RegistrationContext, Environment.NewLine, args.RegistrationContext, args.Registered, currentActive.PeerCommunicationState != null ? currentActive.PeerCommunicationState.ToString() : "NOT SET");
                                        }
                                    }
                                }

                                if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Persisting Active Registrations to: [{1}]", RegistrationContext, MonitorConfig.ActiveRegistrationsFile); }

                                // Every processed event rewrites the whole active registrations
                                // file.
                                Persist(MonitorConfig.ActiveRegistrationsFile);
                            }

                            if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Monitor cancelled.", RegistrationContext); }

                            if (_cts != null)
                            {
                                _cts.Dispose();
                                _cts = null;
                            }

                            // Clearing the flag lets a later Start begin a new loop and makes the
                            // timer callback idle.
                            _started = false;
                        });
                    }
                }
            }
        }
        #endregion

        #region Persistence

        /// <summary>
        /// Write Active Registrations in JSON format to file.
        /// </summary>
        /// <param name="file"></param>
        public void Persist(string file)
        {
            string resolvedFile = Utilities.ResolveRelativePath(file);

            try
            {
                lock (_persistLock)
                {
                    // The values are copied into a list under the lock, so serialization works on
                    // a fixed list while the dictionary keeps changing.
                    List<ActiveRegistration> list = _activeRegistrations.Values.ToList();

                    var settings = new JsonSerializerSettings();
                    settings.Converters.Add(new IPAddressConverter());
                    // StringEnumConverter writes the states by name; IPAddressConverter handles
                    // the IPAddress values.
                    settings.Converters.Add(new StringEnumConverter());
                    settings.Formatting = Formatting.Indented;
                    var json = JsonConvert.SerializeObject(list, settings);
                    
                    // StreamWriter overwrites the file each time; errors are logged rather than
                    // thrown, so callers carry on.
                    using (var sw = new StreamWriter(resolvedFile))
                    {
                        sw.Write(json);
                    }
                }
            }
            catch (Exception e)
            {
                if (_log.IsErrorEnabled) { _log.ErrorFormat("[{0}] Error persisting... [{1}]", RegistrationContext, e); }
            }
        }

        /// <summary>
        /// Load previous saved Active Registrations in JSON format from file.
        /// </summary>
        /// <param name="file"></param>
        public void Hydrate(string file)
        {
            string resolvedFile = Utilities.ResolveRelativePath(file);

            // If the file is missing, the dictionary is left as it is.
            if (!File.Exists(resolvedFile))
            {
                if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Supplied file [{1}] doesn't exist, not loading previous saved active registrations...", RegistrationContext, resolvedFile); }
                return;
            }

            try
            {
                lock (_persistLock)
                {
                    var json = File.ReadAllText(resolvedFile);
                    // Only the IPAddress converter is needed on read, because Json.NET parses enum
                    // names without StringEnumConverter.
                    var list = JsonConvert.DeserializeObject<List<ActiveRegistration>>(json, new IPAddressConverter());

                    // Cleared only after the file has been read and parsed, so a file that fails
                    // to parse leaves existing entries in place.
                    _activeRegistrations.Clear();

                    if (list != null)
                    {
                        foreach (var active in list)
                        {
                            // Keys are rebuilt from each entry's Context and RegistraionState, the
                            // same way the constructor and the loop key entries. A duplicate
                            // context and state logs an error and keeps the first entry.
                            var r = new Registration(active.Context, active.RegistraionState);
                            if (_activeRegistrations.TryAdd(r, active))
                            {
                                if (_log.IsDebugEnabled) { _log.DebugFormat("Adding registration to active registations list: [{0}].", r.ToString()); }
                            }
                            else
                            {
                                if (_log.IsErrorEnabled) { _log.ErrorFormat("Failed to add registration to active registations list: [{0}].", r.ToString()); }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log.IsErrorEnabled) { _log.ErrorFormat("Failed to hydrate active registrations from file: [{0}].", resolvedFile, e); }
            }
        }

        #endregion

        /// <summary>
        /// Stop the monitoring.
        /// </summary>
        public void Stop()
        {
            // Disables the timer and cancels the loop's token. _started stays true until the loop
            // actually exits.
            if (_started)
            {
                lock (_startingLock)
                {
                    if (_started)
                    {
                        if (_log.IsDebugEnabled) { _log.DebugFormat("[{0}] Stopping monitor and registration state check timer.", RegistrationContext); }

                        // A due time and period of -1 (Timeout.Infinite) stop the timer without
                        // disposing it, so Start can re-arm it.
                        _timerRegistrationStateCheck.Change(-1, -1);

                        if (_cts != null)
                        {
                            _cts.Cancel();
                        }
                    }
                }
            }
        }

        #region Support
        /// <summary>
        /// Send health check to endpoint.
        /// </summary>
        /// <param name="registration"></param>
        /// <returns></returns>
        private async Task<HeartbeatResponse> SendHeartbeat(ActiveRegistration registration)
        {
            // Builds a new JsonServiceClient on each call from the heartbeat URL app setting. It
            // wraps the callback-based PostAsync in a TaskCompletionSource: the success callback
            // completes it with the response and the error callback faults it.
            var client = new JsonServiceClient(System.Configuration.ConfigurationManager.AppSettings[HeartbeatUrlSettingName]);

            var tcs = new TaskCompletionSource<HeartbeatResponse>();

            var request = new Heartbeat();
            // Restarted is true whenever DownStarted holds a value.
            request.Restarted = registration.DownStarted.HasValue;
            request.HeartbeatFrequency = registration.ActivePeerCommunicationState.RegistrationFrequency;
            request.NetworkAddress = registration.ActivePeerCommunicationState.IPAddress.ToString();
            request.LocalId = registration.ActivePeerCommunicationState.Context;

            if (_log.IsDebugEnabled) { _log.DebugFormat("Sending heartbeat for [{0}] - restarted [{1}]", registration.ActivePeerCommunicationState.Context, request.Restarted); }

            client.PostAsync<HeartbeatResponse>(request,
                response =>
                {
                    tcs.SetResult(response);
                },
                (response, e) =>
                {
                    tcs.SetException(e);
                });

            // Awaiting a faulted task rethrows here the exception passed to the error callback.
            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;
                // A null response is returned as null. A response whose ProcessStatus is
                // unsuccessful becomes an exception that carries ResponseStatus.Message.
                if (response != null)
                {
                    if (!response.ProcessStatus.IsSuccessful)
                    {
                        throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }
            }

            return tcs.Task.Result;
        }

        /// <summary>
        /// Builds the request directly from the event's PeerCommunicationState and never sets
        /// Restarted; otherwise it completes and checks the response the same way.
        /// </summary>
        private async Task<HeartbeatResponse> SendHeartbeat(RegistrationEventArgs args)
        {
            var client = new JsonServiceClient(System.Configuration.ConfigurationManager.AppSettings[HeartbeatUrlSettingName]);

            var tcs = new TaskCompletionSource<HeartbeatResponse>();


            var request = new Heartbeat();
            request.HeartbeatFrequency = args.PeerCommunicationState.RegistrationFrequency;
            request.NetworkAddress = args.PeerCommunicationState.IPAddress.ToString();
            request.LocalId = args.PeerCommunicationState.Context;

            client.PostAsync<HeartbeatResponse>(request,
                response =>
                {
                    tcs.SetResult(response);
                },
                (response, e) =>
                {
                    tcs.SetException(e);
                });

            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;
                if (response != null)
                {
                    if (!response.ProcessStatus.IsSuccessful)
                    {
                        throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }
            }

            return tcs.Task.Result;
        }
        #endregion

        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes repeated calls do nothing; only the timer is released, and the field
        /// is cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_timerRegistrationStateCheck != null)
                    {
                        _timerRegistrationStateCheck.Dispose();
                        _timerRegistrationStateCheck = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // There is no finalizer here, but this tells the runtime that one in a derived type
            // need not run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
