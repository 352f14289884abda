using System;
using System.Net.Mail;
using RalmeNex.Logic;
using RalmeNex.Messaging.Messages;
using System.Collections.Generic;
using System.Threading;

namespace RalmeNex.Messaging.Handlers
{
    /// <summary>
    /// The sink, or destination, for all messages of the ApplicationMessage type.  Designed to use C# event
    /// invocation to raise events for each message an AppDomain subscribes to, the routing of these specific
    /// messages is controlled by the .NET Remoting subsystem and <see cref="MessageController"/> class.
    /// </summary>
    public class ApplicationMessageSink : MessageHandler, IApplicationMessageSink
    {
        #region Constructors
        /// <summary>
        /// Basic constructor.
        /// </summary>
        public ApplicationMessageSink()
        {
            // The timer is created disabled (a due time of -1 ms) and only starts when the first
            // registration arrives. It then fires every _retryResolution, 5 seconds by default.
            _retryTimer = new System.Threading.Timer(multipurposeTimerInterval, null, TimeSpan.FromMilliseconds(-1), _retryResolution);
        }
        #endregion

        #region Type Fields
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ApplicationMessageSink));

        private static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(60);

        private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// One static lock is shared by every sink instance in the AppDomain. Registrations across
        /// all sinks are therefore serialized.
        /// </summary>
        private static volatile object _lock = new object();

        #endregion

        #region Instance Fields
        private ApplicationMessageReceived _editLockEvent;

        private ApplicationMessageReceived _balancedEvent;

        private ApplicationMessageReceived _fileCreatedEvent;

        private TimeSpan _retryInterval = DefaultRetryInterval;

        private TimeSpan _checkInterval = DefaultCheckInterval;

        private DateTime _lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// This is how often the timer ticks. The retry and check intervals are measured in whole
        /// ticks, so a 60-second interval is noticed within roughly 60 to 65 seconds.
        /// </summary>
        private TimeSpan _retryResolution = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Maps each message type to its live handlers. A handler lives here or in
        /// _failedRegistrations, and is moved between the two on failure and recovery.
        /// </summary>
        private Dictionary<Type, List<Delegate>> _eventHandlers = new Dictionary<Type, List<Delegate>>();

        private Dictionary<Type, List<FailedRegistration>> _failedRegistrations = new Dictionary<Type, List<FailedRegistration>>();

        /// <summary>
        /// Counts failures recorded by trackFailedRegistration minus recoveries. Entries created by
        /// checkRegistrations and resetAllHandlers are not counted here.
        /// </summary>
        private int _currentFailureCount = 0;

        private System.Threading.Timer _retryTimer = null;

        /// <summary>
        /// Volatile so that a timer callback on another thread sees that a pass is already running
        /// and skips its own pass.
        /// </summary>
        private volatile bool _retrying = false;

        /// <summary>
        /// Counts registration attempts that went through the remoting path, whether they succeeded
        /// or failed. The timer runs only while this is above zero.
        /// </summary>
        private int _activeHandlers = 0;

        #endregion

        #region IMessageHandler Members

        /// <summary>
        /// Gets the <see cref="MessagingProtocols"/> supported by this handler.
        /// </summary>
        public override MessagingProtocols SupportedProtocol
        {
            get { return MessagingProtocols.Application; }
        }

        /// <summary>
        /// Delivers message content to the indicated recipients.
        /// </summary>
        protected override DeliveryStatus OnDeliver(Message message, 
            MessagingAddress sender, IEnumerable<MessagingAddress> recipients)
        {
            /*
             * It isn't really clear what message delivery means to a remoting event, so we'll just ignore
             * the recipients and invoke the event if we have it.  Appending recipients here could be a 
             * terrible bug.
             */
            DeliveryStatus status = new DeliveryStatus(SupportedProtocol, true);

            // A shutdown message is consumed here and never reaches the handlers. The delivery
            // status stays true.
            if (message is DistributorShutdownMessage)
            {
                // Distributor is going away, we need to discard all handlers with a failed status.
                lock (_lock)
                    resetAllHandlers();
            }
            else
            {
                Type key = message.GetType();
                List<Delegate> snapshot = null;
                lock (_lock)
                {
                    if (_eventHandlers.ContainsKey(key))
                        snapshot = new List<Delegate>(_eventHandlers[key]);
                }
                if (snapshot != null)
                {
                    // Handlers run in registration order. One handler throwing is only logged, and
                    // the remaining handlers still receive the message.
                    foreach (Delegate eventDelegate in snapshot)
                    {
                        try
                        {
                            eventDelegate.DynamicInvoke(new object[] { message });
                        }
                        catch (Exception ex)
                        {
                            _log.ErrorFormat("A handler for message type [{0}] failed: {1}",
                                key.FullName, ex);
                        }
                    }
                }
                else
                {
                    // A type with no entry reports not delivered. A type whose list exists but is
                    // empty still reports delivered.
                    status.Delivered.Value = false;
                    status.Delivered.Reason.AppendFormat("The [{0}] message type has no registered handlers.", key.FullName);
                }
            }

            return status;
        }
        #endregion

        #region Overridable event firing mechanisms
        /// <summary>
        /// Implements client-side handling of inbound edit lock messages.  Fires the <see cref="EditLockMsg"/> event
        /// and passes the message content to the event consumers.
        /// </summary>
        /// <param name="msg">The <see cref="EditLockMessage"/> received from the server.</param>
        protected virtual void OnEditLockMsgReceived(EditLockMessage msg)
        {
            // this will actually block other messages from being received on this side until all consumers 
            // have been served...but maybe so, haven't decided.
            if (_editLockEvent != null)
            {
                _editLockEvent(msg);
            }
        }
        /// <summary>
        /// Implements client-side handling of inbound file balance messages.  Fires the <see cref="BalancedMsg"/> event
        /// and passes the message content to the event consumers.
        /// </summary>
        /// <param name="msg">The <see cref="BalancedMessage"/> received from the server.</param>
        protected virtual void OnBalanceMsgReceived(BalancedMessage msg)
        {
            if (_balancedEvent != null)
            {
                _balancedEvent(msg);
            }
        }
        /// <summary>
        /// Implements client-side handling of inbound file creation messages.  Fires the <see cref="FileCreatedMsg"/> event
        /// and passes the message content to the event consumers.
        /// </summary>
        /// <param name="msg">The <see cref="FileCreatedMessage"/> received from the server.</param>
        protected virtual void OnFileCreatedMsgReceived(FileCreatedMessage msg)
        {
            if (_fileCreatedEvent != null)
            {
                _fileCreatedEvent(msg);
            }
        }
        /// <summary>
        /// Implements client-side handling of inbound resync messages.  Fires the <see cref="ResyncMsg"/> event
        /// and passes the message content to the event consumers.
        /// </summary>
        /// <param name="msg">The <see cref="ResyncMessage"/> received from the server.</param>
        protected virtual void OnResyncMsgReceived(ResyncMessage msg)
        {
            if (ResyncMsg != null)
            {
                ResyncMsg(msg);
            }
        }

        /// <summary>
        /// Fires the <see cref="RegistrationStatus"/> event.
        /// </summary>
        /// <param name="typeOfMsg">The type of messages for which the registration status pertains.</param>
        /// <param name="handler">The handler associated with the registration.</param>
        /// <param name="connected">The status of the registration as of firing.</param>
	    protected virtual void OnRegistrationStatus(Type typeOfMsg, Delegate handler, bool connected)
        {
            if (RegistrationStatus != null)
            {
                if (_log.IsDebugEnabled) _log.DebugFormat("Notifying listeners of RegistrationStatus; [{0}] messages{1} connected.",
                    typeOfMsg.Name, connected ? string.Empty : " not");
                RegistrationStatus(typeOfMsg, handler, connected);
            }
            else
            {
                if (_log.IsDebugEnabled) _log.DebugFormat("No listeners attached for RegistrationStatus events; [{0}] messages{1} connected.",
                    typeOfMsg.Name, connected ? string.Empty : " not");
            }
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Lets consumers subscribe to EditLockMessage messages.
        /// </summary>
        /// <remarks>You cannot subscribe to a specific message, you can only subscribe to the generic message type.
        /// When using a MulticastMessageSource on the sender's side, all consumers will receive published messages.  If
        /// you unsubscribe to <see cref="EditLockMessage">editLock messages</see> in your consumer, all messages of that
        /// type will go away.  If you need subscription-based message filtering, look at subscribing to the messages within
        /// a <see cref="FilteringMessageSource"/>.</remarks>
        public event ApplicationMessageReceived EditLockMsg
        {
            add 
            {
                lock (_lock)
                {
                    // The handler is attached only if the distributor accepted the registration.
                    // With no remoting URL configured, the add is silently dropped.
                    WhyBool remoteResult = false;
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                    {
                        remoteResult = MessageController.Register(typeof(EditLockMessage), MessageController.RemotingUrl);
                    }
                    if (remoteResult) _editLockEvent += value; 
                }
            }
            remove 
            {
                lock (_lock)
                {
                    // Unregistering with the distributor removes the type for the whole AppDomain,
                    // even if other subscribers remain.
                    _editLockEvent -= value;
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                        MessageController.Unregister(typeof(EditLockMessage), MessageController.RemotingUrl);
                }
            }
        }
        
        /// <summary>
        /// Lets consumers subscribe to BalancedMessage messages.
        /// </summary>
        /// <remarks>You cannot subscribe to a specific message, you can only subscribe to the generic message type.
        /// When using a MulticastMessageSource on the sender's side, all consumers will receive published messages.  If
        /// you unsubscribe to <see cref="BalancedMessage">balance messages</see> in your consumer, all messages of that
        /// type will go away.  If you need subscription-based message filtering, look at subscribing to the messages within
        /// a <see cref="FilteringMessageSource"/>.</remarks>
        public event ApplicationMessageReceived BalancedMsg
        {
            add 
            {
                lock (_lock)
                {
                    WhyBool remoteResult = false;
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                    {
                        remoteResult = MessageController.Register(typeof(BalancedMessage), MessageController.RemotingUrl);
                    }
                    if (remoteResult) _balancedEvent += value;
                }
            }
            remove 
            {
                lock (_lock)
                {
                    _balancedEvent -= value;
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                        MessageController.Unregister(typeof(BalancedMessage), MessageController.RemotingUrl);
                }
            }
        }
        
        /// <summary>
        /// Lets consumers subscribe to FileCreateMessage messages.
        /// </summary>
        /// <remarks>You cannot subscribe to a specific message, you can only subscribe to the generic message type.
        /// When using a MulticastMessageSource on the sender's side, all consumers will receive published messages.  If
        /// you unsubscribe to <see cref="FileCreatedMessage">creation messages</see> in your consumer, all messages of that
        /// type will go away.  If you need subscription-based message filtering, look at subscribing to the messages within
        /// a <see cref="FilteringMessageSource"/>.</remarks>
        public event ApplicationMessageReceived FileCreatedMsg
        {
            add 
            {
                lock (_lock)
                {
                    WhyBool remoteResult = false;
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                    {
                        remoteResult = MessageController.Register(typeof(FileCreatedMessage), MessageController.RemotingUrl);
                    }
                    if (remoteResult) _fileCreatedEvent += value;
                }
            }
            remove
            {
                lock (_lock)
                {
                    _fileCreatedEvent -= value;
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                        MessageController.Unregister(typeof(FileCreatedMessage), MessageController.RemotingUrl);
                }
            }
        }

        /// <summary>
        /// Registers a handler for the given message type with the sink.  No retries are set for the registration if
        /// it fails.
        /// </summary>
        /// <typeparam name="T">An implementation of <see cref="ApplicationMessage"/> that can be handled with the
        /// provided handler.</typeparam>
        /// <param name="handler">The <see cref="ApplicationMessageReceived{T}"/> handler to associate with messages
        /// of the indicated type.</param>
        /// <returns>A <see cref="WhyBool"/> value indicating that the message registration succeeded, if not a reason 
        /// why it wasn't successful.</returns>
        /// <remarks>Believe it or not, this method can receive notifications while it is still setting up the 
        /// registration.  To avoid this and ensure handler receives only notifications that came after it was registered,
        /// we use the _lock object for locking.  This gives us serial access over registrations either way, so
        /// what's the difference?  We would be blocking while the remote object fires us an event, and it would be blocking
        /// while it is waiting for us to indicate that we are ready to receive it.  Blocking is bad, because remote
        /// calls usually don't return at all if there is a deadlock condition.</remarks>
        public WhyBool Register<T>(ApplicationMessageReceived<T> handler)
            where T : ApplicationMessage
        {
            // Without retries, a failed registration is reported but is never queued for another
            // attempt.
            return Register<T>(handler, false);
        }

        /// <summary>
        /// Registers a handler for the given message type with the sink.
        /// </summary>
        /// <typeparam name="T">An implementation of <see cref="ApplicationMessage"/> that can be handled with the
        /// provided handler.</typeparam>
        /// <param name="handler">The <see cref="ApplicationMessageReceived{T}"/> handler to associate with messages
        /// of the indicated type.</param>
        /// <param name="retryOnFailure">If true, when the connection instigated by <paramref name="handler"/> fails 
        /// the <see cref="ApplicationMessageSink"/> will attempt to resubscribe until success.</param>
        /// <returns>A <see cref="WhyBool"/> value indicating that the message registration succeeded, if not a reason 
        /// why it wasn't successful.</returns>
        /// <remarks>Believe it or not, this method can receive notifications while it is still setting up the 
        /// registration.  To avoid this and ensure handler receives only notifications that came after it was registered,
        /// we use the _lock object for locking.  This gives us serial access over registrations either way, so
        /// what's the difference?  We would be blocking while the remote object fires us an event, and it would be blocking
        /// while it is waiting for us to indicate that we are ready to receive it.  Blocking is bad, because remote
        /// calls usually don't return at all if there is a deadlock condition.</remarks>
        public WhyBool Register<T>(ApplicationMessageReceived<T> handler, bool retryOnFailure)
            where T : ApplicationMessage
        {
            Type key = typeof(T);
            return register(key, handler, retryOnFailure, false);
        }

        /// <summary>
        /// Unregisters a previously registered handler.
        /// </summary>
        /// <typeparam name="T">The <see cref="ApplicationMessage"/> implementation currently handled by the indicated
        /// handler.</typeparam>
        /// <param name="handler">The handler currently registered to respond for <typeparamref name="T"/> types of
        /// messages.</param>
        /// <returns>A <see cref="WhyBool"/> with the <see cref="WhyBool.Value"/> indicating if the registration was
        /// successfuly removed.</returns>
        /// <remarks>The success return from this method doesn't indicate that the handler is no longer subscribed, rather
        /// that we had a handler to manage and that we completed.</remarks>
        public WhyBool Unregister<T>(ApplicationMessageReceived<T> handler)
            where T : ApplicationMessage
        {
            WhyBool result = true;
            Type key = typeof(T);
            lock (_lock)
            {
                bool haveList;
                List<Delegate> handlers;
                if (isEventHandlerRegistered(key, handler, out haveList, out handlers))
                {
                    // _activeHandlers drops only when the handler was actually found. Handlers
                    // already moved to the failed list leave the count unchanged.
                    handlers.Remove(handler);
                    _activeHandlers--;
                    if (_activeHandlers == 0)
                    {
                        // A due time of -1 stops the timer. Registering again restarts it.
                        _retryTimer.Change(TimeSpan.FromMilliseconds(-1), _retryResolution);
                        if (_log.IsDebugEnabled) _log.Debug("Multipurpose timer stopped; no registrations to manage.");
                    }
                }
                // The distributor unregistration runs even when this handler was not found
                // locally, and its result is what gets returned.
                if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                    result = MessageController.Unregister(key, MessageController.RemotingUrl);
            }

            return result;
        }
        /// <summary>
        /// Lets consumers subscribe to ResyncMessage messages.
        /// </summary>
        /// <remarks>You cannot subscribe to a specific message, you can only subscribe to the generic message type.
        /// When using a MulticastMessageSource on the sender's side, all consumers will receive published messages.  If
        /// you unsubscribe to <see cref="ResyncMessage">resync messages</see> in your consumer, all messages of that
        /// type will go away.  If you need subscription-based message filtering, look at subscribing to the messages within
        /// a <see cref="FilteringMessageSource"/>.</remarks>
        public event ApplicationMessageReceived ResyncMsg;

        /// <summary>
        /// Lets a consumer track the registration status of all message registrations.
        /// </summary>
        /// <remarks>
        /// <para>NOTE: All registrations will fire this event when registrations are established, therefore
        /// all registered events will be reported, connected or not.  This event only trips on registration
        /// status <b>change</b>.</para>
        /// <para>Events won't be reported for unchanged registration status in a check pass.  After a check pass
        /// completes, the Sink will report a registration event for &quot;Connected&quot; status for <b>all</b>
        /// registrations, a registration event will be reported for &quot;Disconnected&quot; status only if
        /// the status has changed and the front-end should take note of the change.</para>
        /// </remarks>
        public event ApplicationMessageRegistrationStatusHandler RegistrationStatus;
        #endregion

        #region Private Support Mechanisms
        /// <summary>
        /// Shared path for first registrations (previouslyFailed false) and timer retries
        /// (previouslyFailed true). It runs under _lock so that registrations stay serial.
        /// </summary>
        private WhyBool register(Type typeOfMsg, Delegate handler, bool retryOnFailure, bool previouslyFailed)
        {
            WhyBool result = true;
            lock (_lock)
            {
                bool haveList;
                List<Delegate> handlers;
                // Duplicates are detected by target and method, so the same method on the same
                // instance is never added twice.
                if (isEventHandlerRegistered(typeOfMsg, handler, out haveList, out handlers))
                {
                    // do nothing...we already have a registration for this for a specific object instance.
                    if (_log.IsDebugEnabled) _log.DebugFormat("Handler already registered for that specific object of " +
                        "type [{0}] and method [{1}].", handler.Target.GetType().FullName, handler.Method.Name);
                }
                else
                {
                    if (!string.IsNullOrEmpty(MessageController.RemotingUrl))
                    {
                        result = MessageController.Register(typeOfMsg, MessageController.RemotingUrl);
                        // Only a successful remote registration places the handler in
                        // _eventHandlers. A failure leaves it solely in the retry queue, and only
                        // if retryOnFailure is set.
                        if (result)
                        {
                            if (!haveList)
                            {
                                handlers = new List<Delegate>();
                                _eventHandlers.Add(typeOfMsg, handlers);
                            }
                            handlers.Add(handler);
                            OnRegistrationStatus(typeOfMsg, handler, true);
                            string retryMsg = string.Empty;
                            if (previouslyFailed)
                            {
                                retryMsg = " Removing registration failure from retry queue.";
                                failedRegistrationSucceeded(typeOfMsg, handler);
                            }
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("Registration of [{0}] messages succeeded.{1}", typeOfMsg.FullName, retryMsg);
                            }
                        }
                        else
                        {
                            string retry = string.Empty;
                            if (retryOnFailure)
                            {
                                retry = string.Format(" Retrying registration after {0} second interval.", _retryInterval);
                                trackFailedRegistration(typeOfMsg, handler);
                            }
                            OnRegistrationStatus(typeOfMsg, handler, false);
                            _log.ErrorFormat("Failed to register with distributor for message type [{0}]; {1}.{2}",
                                typeOfMsg.FullName, result.Reason, retry);
                        }
                        // Both success and failure bump the count. A retry that succeeds or fails
                        // again increments it a second time for the same handler.
                        _activeHandlers++;
                        if (_activeHandlers == 1)
                        {
                            // The first tick comes 10 seconds after the first registration, then
                            // every _retryResolution after that.
                            _retryTimer.Change(TimeSpan.FromSeconds(10), _retryResolution);
                            if (_log.IsDebugEnabled) _log.DebugFormat("Multipurpose timer started on interval [{0}]; first registration received.",
                                _retryResolution);
                        }
                    }
                    else
                    {
                        result.Value = false;
                        result.Reason.Append("Unable to complete message registration; no local remoting URL configured.  " +
                            "Check the remoting configuration section for a MessageController entry.");
                        if (_log.IsWarnEnabled)
                        {
                            _log.Warn(result.Reason);
                        }
                    }
                }
            }
            return result;
        }

        private bool isEventHandlerRegistered(Type typeOfMsg, Delegate handler, out bool haveList, out List<Delegate> handlers)
        {
            bool isRegistered = false;
            handlers = null;
            if (_eventHandlers.ContainsKey(typeOfMsg))
            {
                haveList = true;
                handlers = _eventHandlers[typeOfMsg];
                Delegate memberTest = handlers.Find(delegate(Delegate match)
                {
                    // Matches on target reference and method, so a delegate rebuilt from the same
                    // instance method counts as registered.
                    return match.Target == handler.Target && match.Method == handler.Method;
                });
                isRegistered = memberTest != null ? true : false;
            }
            else
            {
                haveList = false;
            }
            return isRegistered;
        }

        /// <summary>
        /// The first failure adds a new entry. A repeat failure bumps that entry's retry count and
        /// timestamp, which resets its wait for the next attempt.
        /// </summary>
        private void trackFailedRegistration(Type typeOfMsg, Delegate handler)
        {
            int failureNumber = _currentFailureCount;
            if (_failedRegistrations.ContainsKey(typeOfMsg))
            {
                FailedRegistration failure = _failedRegistrations[typeOfMsg].Find(delegate(FailedRegistration entry)
                {
                    return entry.Handler.Equals(handler);
                });
                if (failure == null)
                {
                    // we haven't seen this one but we're tracking at least one of this type
                    _failedRegistrations[typeOfMsg].Add(new FailedRegistration(handler));
                }
                else
                {
                    failure.RetryFailed();
                }
            }
            else
            {
                // the type isn't known yet, so we must be new....
                List<FailedRegistration> registrations = new List<FailedRegistration>();
                registrations.Add(new FailedRegistration(handler));
                _failedRegistrations.Add(typeOfMsg, registrations);
            }
            _currentFailureCount++;
        }

        private void failedRegistrationSucceeded(Type typeOfMsg, Delegate handler)
        {
            if (_failedRegistrations.ContainsKey(typeOfMsg))
            {
                FailedRegistration failure = _failedRegistrations[typeOfMsg].Find(delegate(FailedRegistration fr)
                {
                    return fr.Handler.Equals(handler);
                });
                if (failure == null)
                {
                    _log.WarnFormat("Unable to remove sucessful registration because it wasn't tracked as a failure.");
                }
                else
                {
                    _failedRegistrations[typeOfMsg].Remove(failure);
                    _currentFailureCount--;
                }
            }
            else
            {
                _log.WarnFormat("Unable to remove sucessful registration because it wasn't tracked as a failure.");
            }

        }

        /// <summary>
        /// Timer callback. It retries queued failures whose interval has passed, then verifies live
        /// registrations with the distributor at most once per _checkInterval.
        /// </summary>
        private void multipurposeTimerInterval(object state)
        {
            // Skips overlapping ticks while a previous pass, which may involve slow remote calls,
            // is still running.
            if (_retrying)
            {
                if (_log.IsDebugEnabled) _log.Debug("Bypassing timer check since it is already in progress...");
            }
            else
            {
                _retrying = true;
                try
                {
                    lock (_lock)
                    {
                    int retryCount = 0;
                    // Due entries are copied out first, because register may remove entries from
                    // _failedRegistrations while it runs.
                    Dictionary<Type, List<FailedRegistration>> registrationRetries = new Dictionary<Type, List<FailedRegistration>>();
                    foreach (Type typeOfMsg in _failedRegistrations.Keys)
                    {
                        foreach (FailedRegistration failure in _failedRegistrations[typeOfMsg])
                        {
                            // With a 60-second interval, an entry stamped at 12:00:00 becomes due
                            // at the first tick at or after 12:01:00.
                            if (DateTime.Now.Subtract(failure.LastRetry) >= _retryInterval)
                            {
                                retryCount++;
                                if (!registrationRetries.ContainsKey(typeOfMsg))
                                    registrationRetries.Add(typeOfMsg, new List<FailedRegistration>());
                                registrationRetries[typeOfMsg].Add(failure);
                            }
                        }
                    }

                    if (_log.IsDebugEnabled) _log.DebugFormat("Timer check [{4}] entries for registration retries: [{0}] message " +
                        "types, [{1}] total handlers being retried on AppDomain [({2}) {3}]",
                        registrationRetries.Count, retryCount, AppDomain.CurrentDomain.Id, AppDomain.CurrentDomain.SetupInformation.ApplicationName,
                        _failedRegistrations.Count);

                    foreach (Type typeOfMsg in registrationRetries.Keys)
                    {
                        foreach (FailedRegistration failure in registrationRetries[typeOfMsg])
                        {
                            fireFailureRetry(typeOfMsg, failure);
                        }
                    }

                    // The check runs only when some type still has live handlers.
                    if (_eventHandlers.Count > 0 && DateTime.Now.Subtract(_lastCheckTime) >= _checkInterval)
                    {
                        if (_log.IsDebugEnabled) _log.Debug("Timer check for registration verification with distributor.");
                        checkRegistrations();
                    }
                    }
                }
                finally
                {
                    _retrying = false;
                }
            }
        }

        /// <summary>
        /// Asks the distributor about every live type. Faulty types are moved into the failed queue
        /// so the timer retries them.
        /// </summary>
        private void checkRegistrations()
        {
            try
            {
                ApplicationMessageRegistrationStatii statii = MessageController.CheckMessageRegistrations(
                    new List<Type>(_eventHandlers.Keys));

                // An empty status list together with a failed overall response means no answer
                // came back, so every handler is treated as disconnected.
                if (statii.Statii.Count == 0 && !statii.OverallResponse.Value)
                {
                    // likely no connection to remoting
                    if (_log.IsInfoEnabled)
                    {
                        _log.InfoFormat("Clearing all event handlers and tracking them as failed registrations: [{0}]",
                            statii.OverallResponse);
                    }
                    resetAllHandlers();
                }
                else
                {
                    // connection is solid for the checked types...
                    foreach (ApplicationMessageRegistrationStatus status in statii.Statii)
                    {
                        if (status.Status)
                        {
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("Registration for [{0}] messages is OK.", status.Type.FullName);
                            }
                            // Even though this is an update verifying that things are good, we will notify
                            // the listeners that we are connected and all is well just to make sure they all
                            // know we're operating as expected.
                            foreach (Delegate del in _eventHandlers[status.Type])
                            {
                                // Healthy types re-announce "connected" to every handler on each
                                // check, not only on a change.
                                OnRegistrationStatus(status.Type, del, true);
                            }
                        }
                        else
                        {
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("Registration for [{0}] messages is faulty ({1}); moving all handlers to " +
                                    "failed state for recovery attempts.", status.Type.FullName, status.Status.Reason);
                            }
                            List<Delegate> regList = _eventHandlers[status.Type];
                            _eventHandlers.Remove(status.Type);
                            List<FailedRegistration> failedRegs = new List<FailedRegistration>();
                            if (_failedRegistrations.ContainsKey(status.Type))
                            {
                                failedRegs = _failedRegistrations[status.Type];
                                // make sure we keep our current failures unique for this state change
                                List<Delegate> failDiff = new List<Delegate>();
                                foreach (Delegate del in regList)
                                {
                                    FailedRegistration reg = failedRegs.Find(delegate(FailedRegistration fr)
                                    {
                                        return del.Equals(fr.Handler);
                                    });
                                    if (reg == null)
                                    {
                                        // it's new, we'll recreate it for tracking and fire a disconnect event
                                        // since it wasn't in our list of failures.
                                        failDiff.Add(del);
                                    }
                                }
                                foreach (Delegate del in failDiff)
                                {
                                    failedRegs.Add(new FailedRegistration(del));
                                    OnRegistrationStatus(status.Type, del, false);
                                }
                            }
                            else
                            {
                                // this is a new failure, so just move all the handlers over.
                                _failedRegistrations.Add(status.Type, failedRegs);
                                foreach (Delegate del in regList)
                                {
                                    failedRegs.Add(new FailedRegistration(del));
                                    OnRegistrationStatus(status.Type, del, false);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // whatever else, we end up here...this stops us from checking if the remoting object
                // is wrecking in a high-delay type of environment.
                _lastCheckTime = DateTime.Now;
            }
        }

        private void fireFailureRetry(Type typeOfMsg, FailedRegistration failure)
        {
            Delegate handler = failure.Handler;
            register(typeOfMsg, handler, true, true);
        }

        /// <summary>
        /// Moves every live handler into the failed queue and then empties _eventHandlers. Handlers
        /// already queued are neither duplicated nor re-announced.
        /// </summary>
        private void resetAllHandlers()
        {
            foreach (Type key in _eventHandlers.Keys)
            {
                List<FailedRegistration> failedRegs = new List<FailedRegistration>();
                if (_failedRegistrations.ContainsKey(key))
                {
                    failedRegs = _failedRegistrations[key];
                }
                else
                {
                    _failedRegistrations.Add(key, failedRegs);
                }
                foreach (Delegate del in _eventHandlers[key])
                {
                    // a failure count tracks all handler failures for the type, do not increment more than once
                    // per handler
                    FailedRegistration reg = failedRegs.Find(delegate(FailedRegistration fr)
                    {
                        return fr.Handler.Equals(del);
                    });
                    if (reg == null)
                    {
                        OnRegistrationStatus(key, del, false);
                        failedRegs.Add(new FailedRegistration(del));
                    }
                }
            }
            _eventHandlers.Clear();
        }
        #endregion

        #region Private Helper Types
        /// <summary>
        /// Retry bookkeeping for one handler. LastRetry holds the time of the most recent failure,
        /// which is where the retry wait is counted from.
        /// </summary>
        private class FailedRegistration
        {
            private Delegate _handler;
            private int _retries;
            private DateTime _lastFailure;

            private FailedRegistration()
            {
            }

            public FailedRegistration(Delegate handler)
            {
                _handler = handler;
                _retries = 0;
                _lastFailure = DateTime.Now;
            }

            # region Public Members
            public Delegate Handler
            {
                get { return _handler; }
            }

            public int Retries
            {
                get { return _retries; }
            }

            public DateTime  LastRetry
            {
                get { return _lastFailure; }
            }

            public void RetryFailed()
            {
                _retries++;
                _lastFailure = DateTime.Now;
            }
            # endregion
        }
        #endregion

    }
}
