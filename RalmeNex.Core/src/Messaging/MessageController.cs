using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Configuration;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Remoting;
using System.Security.Principal;

using log4net;

using RalmeNex.IO;
using RalmeNex.Logic;
using RalmeNex.Messaging.Messages;
using RalmeNex.Configuration;
using RalmeNex.Messaging.Handlers;

namespace RalmeNex.Messaging
{
    #region Delegates


    #endregion

    /// <summary>
    /// The main class of the messaging subsystem.  One queue manager per queue root tree in
    /// the file system is appropriate.  Use the static Notify,Register,and Unregister methods
    /// to send messages and interact with the queueing service.
    /// </summary>
    /// <remarks>
    /// The notifier is responsible for managing the lifecycle of queues and the messages stored
    /// within.  A notifier must be configured in each application that plans to participate in the
    /// message queueing system.  Usually, one notifier per path within the file system (NAS) is
    /// used, but depending on the amount of disk activity and size of the messages being exchanged,
    /// performance gains may be achieved by scattering queues across many paths.  In the simplest
    /// configuration, a single notifier is used to maintain a single queue root with no more than
    /// a few queues (if any).
    ///
    /// <code>
    /// &lt;MessageController&gt;
    /// &lt;queueConfigs rootpath="C:\App\queues" xml="false" archive="7"&gt;
    /// &lt;add name="DemoService" synchronous="false"&gt;
    /// &lt;message type="Notification"&gt;
    /// &lt;protocol ref="file" resolver="AuthNZ" /&gt;
    /// &lt;/message&gt;
    /// &lt;message type="Alert"&gt;
    /// &lt;protocol ref="file" resolver="local" /&gt;
    /// &lt;/message&gt;
    /// &lt;message type="Resync"&gt;
    /// &lt;protocol ref="file" resolver="local" /&gt;
    /// &lt;/message&gt;
    /// &lt;/add&gt;
    /// &lt;/queueConfigs&gt;
    /// &lt;protocolConfigs&gt;
    /// &lt;add name="file" protocol="File" messageHandlerType="RalmeNex.Messaging.Handlers.FileMessageHandler, RalmeNex.Core" /&gt;
    /// &lt;/protocolConfigs&gt;
    /// &lt;addressResolvers default="businessrules"&gt;
    /// <!-- An AuthNZ address resolvers resolve addresses to workers within a group using the AuthNZ stack. -->
    /// &lt;add name="AuthNZ" AddressResolverType="RalmeNex.Messaging.Handlers.Resolvers.AuthZResolver, RalmeNex.Core" /&gt;
    /// <!-- A base address resolver returns addresses in a group without regard to a specific worker or role. -->
    /// &lt;add name="local" AddressResolverType="RalmeNex.Messaging.Handlers.Resolvers.LocalFileResolver, RalmeNex.Core" /&gt;
    /// &lt;/addressResolvers&gt;
    /// &lt;/MessageController&gt;
    /// </code>
    /// <para>This example configures a notifier that will place messages for the DemoService queue
    /// on the file system located at C:\App\queues. The contents of messages which have been notified for the
    /// queue will be formatted binary; XML serialization is not used. Each message in the
    /// archive folder will be deleted 7 days after it has been successfully handled.</para>
    /// <para>Three related subqueues are created within the queue folder: pending for messages
    /// that require handling, archive for messages that have completed successfully, and errored
    /// for messages that consistently fail.</para>
    /// <para>One handler for the file protocol is configured.  Any number of handlers can
    /// be configured, each working in tandem to satisfy message requests.</para>
    /// </remarks>
    /// <seealso cref="Message">Message</seealso>
    /// <seealso cref="MessageController">MessageController</seealso>
    public partial class MessageController : MarshalByRefObject
    {
        #region Fields

        private object _queueLock;
        private object _appQueueLock;
        private Timer _timer;
        private Timer _appTimer;
        private bool _running = false;
        private DateTime _lastCleanup = DateTime.MinValue;

        #endregion

        #region Constructors

        static MessageController()
        {
            initializeFromConfiguration();
        }

        public MessageController()
        {
            _queueLock = new object();
            _timer = new Timer(new TimerCallback(pulse));
            _appQueueLock = new object();
            _appTimer = new Timer(new TimerCallback(pulseAppQs));
            _lastCleanup = DateTime.Today.Subtract(TimeSpan.FromDays(1));
        }

        private class AsyncMessageState
        {
            public AsyncMessageState(Message message, QueueConfigElement config, MessagingProtocols protocol)
            {
                _msg = message;
                _config = config;
                _protocol = protocol;
            }

            public Message Message
            {
                get { return _msg; }
            }

            public QueueConfigElement Config
            {
                get { return _config; }
            }

            public MessagingProtocols Protocol
            {
                get { return _protocol; }
            }

            private Message _msg = null;
            private QueueConfigElement _config = null;
            private MessagingProtocols _protocol = MessagingProtocols.Unknown;
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when app client registrations are changed, either via remoting or by
        /// explicit calls to <c>Register</c> or <c>Unregister</c>.
        /// </summary>
        public event EventHandler ClientRegistrationsChanged;

        /// <summary>
        /// Occurs when a distribution failure has occurred and has been recorded to this controller's admin 
        /// queue.
        /// </summary>
        public event DistributionFailureHandler DistributionFailure;
        /// <summary>
        /// Occurs when this controller reports a change of its status.
        /// </summary>
        public event MessageControllerStatusHandler MessageControllerStatus;

        #endregion

        #region Methods

        /// <summary>
        /// This method has NO client use and ONLY returns null (per remoting contract.)
        /// </summary>
        /// <returns>null</returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Starts the queue watcher.  Tasks will be enqueued by their respective clients.
        /// </summary>
        public void Start()
        {
            if (!_initialized) initializeFromConfiguration();

            if (_config == null)
            {
                _log.Error("Unable to start MessageController; no configuration loaded."); 
            }
            else if (!_running && _config.Enabled)
            {
                _running = true;
                VoidVoid watcher = new VoidVoid(watchQueues);
                watcher.BeginInvoke(new AsyncCallback(watchQueuesCompleted), watcher);
                VoidVoid appWatcher = new VoidVoid(watchAppQueues);
                appWatcher.BeginInvoke(new AsyncCallback(watchAppQueuesCompleted), appWatcher);
                OnMessageControllerStatus(String.Format(@"Message controller started.{0}{1}{2}",
                    (_appMsgSink == null ? string.Empty : " (with app msg handler)"),
                    (_appMsgDistributor == null ? string.Empty : " (with app msg distributor)"),
                    (string.IsNullOrEmpty(_remotingUri) ? string.Empty : String.Format(" @ {0}", _remotingUri))));
            }
        }

        /// <summary>
        /// Stops the queue watcher and disables processing of messages.  Requests for queues
        /// will be disabled until calling Start again.
        /// </summary>
        public void Stop()
        {
            {
                if (_appMsgDistributor != null) _appMsgDistributor.Shutdown();
                if (_appMsgSink != null) _appMsgSink.Controller = null;
                _initialized = false;
                _running = false;
                pulse(null);
                pulseAppQs(null);
                OnMessageControllerStatus("Message controller stopped.");
            }
        }

        /// <summary>
        /// Indicates a particular queue should be checked for new messages.
        /// </summary>
        /// <remarks>Queue watching is event driven and does not monitor the filesystem
        /// constanstly.  When a message is added to a queue by this controller, the queue
        /// is flagged as 'serviceable.'  The controller observes the serviceable flag
        /// after a configurable delay and invokes a message
        /// handler to consume the new messages.  This method is useful in situations where
        /// the controller may not be able to correctly identify new messages for handling,
        /// such as watching a non-controller-managed directory on disk.  File system watchers
        /// on Windows, for example, do not carry across mapped drive letter changes, so if
        /// the new message is placed programatically in a queue folder on disk, you can call
        /// this method to force service of the queue and any new messages found.</remarks>
        /// <param name="queue">The name of the queue to service.</param>
        public void ServiceQueue(string queue)
        {
            pulse(null);
        }

        /// <summary>
        /// Enqueues message for later distribution to its intended recipients.  Use this method when
        /// satisfying a Message's intent is not required immediately with notification.  The queue controller
        /// will periodically wakeup and send queued messages to their respective recipients.
        /// </summary>
        /// <param name="msg"></param>
        public void EnqueueMessage(Message msg)
        {
            if (_config.Enabled)
            {
                ApplicationMessage appMsg = msg as ApplicationMessage;
                if (appMsg == null)
                {
                    stageMessage(msg.Queue, msg);
                }
                else
                {
                    string subqueuepath = getSubQueuePath(appMsg);
                    stageMessage(subqueuepath, msg);
                    if (msg is ResyncMessage)
                    {
                        markQInResync(getQueuePath(subqueuepath));
                    }
                }
            }
        }
        /// <summary>
        /// Creates and enqueues a message for later distribution to its intended recipients.  Use this method
        /// when satisfying the intent is not required immediately. The queue controller
        /// will periodically wakeup and distribute queued messages to their recipients.
        /// </summary>
        public void EnqueueMessage(string queue, MessageType type, string subject, string body, IEnumerable<string> attachmentNames, Dictionary<string, object> propertyBag)
        {
            if (_config.Enabled)
            {
                Message msg = new Message(queue, type, subject, body, ProcessIdentity.Name, Security.AuthNZ.GetCurrentUserName());
                msg.AddAttachmentNames(attachmentNames);
                if (propertyBag != null)
                {
                    foreach (string key in propertyBag.Keys)
                    {
                        msg.AddProperty(key, propertyBag[key]);
                    }
                }
                EnqueueMessage(msg);
            }
        }
        /// <summary>
        /// Sends an application layer message to its registered consumer(s) immediately.
        /// </summary>
        /// <param name="msg">The message to deliver.</param>
        public DeliveryStatus SendMessage(ApplicationMessage msg)
        {
            DeliveryStatus status = null;
            try
            {
                if (_appMsgSink != null)
                {
                    if (string.IsNullOrEmpty(msg.Queue)) throw new InvalidOperationException("Cannot send message without designated queue.");

                    OnMessageControllerStatus(string.Format(@"Delivering application message [{1}], subject: [{0}].", msg.Subject, msg.GetType().Name));
                    status = _appMsgSink.Deliver(msg, null, null);
                    if (!status.Delivered)
                    {
                        msg.DeliveryHistory.Add(status);
                        this.EnqueueMessage(msg);
                    }
                }

                if (_appMsgDistributor != null)
                {
                    if (string.IsNullOrEmpty(msg.Queue)) throw new InvalidOperationException("Cannot send message without designated queue.");
                    OnMessageControllerStatus(string.Format(@"Distributing application message [{1}], subject: [{0}].", msg.Subject, msg.GetType().Name));
                    status = ((IMessageHandler)_appMsgDistributor).Deliver(msg, null, null);
                    if (!status.Delivered)
                    {
                        msg.DeliveryHistory.Add(status);
                        this.EnqueueMessage(msg);
                    }
                }
            }
            catch (Exception e)
            {
                string subqueuepath = MessageController.getSubQueuePath(msg);
                if (MessageController.isQInResync(getQueuePath(subqueuepath)))
                {
                    _log.InfoFormat(@"Failed a ResyncMessage and the queue [{0}] is already in resync.  Therefore it will not be requeued; {1}", subqueuepath, e);
                }
                else
                {
                    status = new DeliveryStatus(MessagingProtocols.Application, new RalmeNex.Logic.WhyBool(false, e.Message));
                    msg.DeliveryHistory.Add(status);
                    _controller.EnqueueMessage(msg);
                }
            }
            return status;
        }

        /// <summary>
        /// Registers a client url to receive messages of a specific type; callbackUrl is
        /// published to consumers via ClientRegistrationsChanged event.
        /// </summary>
        /// <param name="type">Messagetype to register.</param>
        /// <param name="callbackUrl">Remoting URI used to connect to consumer.</param>
        public WhyBool RegisterForApplicationMessages(Type type, string callbackUrl)
        {
            WhyBool result = new WhyBool(true);
            if (_appMsgDistributor == null)
            {
                result.Value = false;
                result.Reason.Append("No ApplicationMessageDistributor is configured.");
            }
            else result = _appMsgDistributor.Register(type, callbackUrl);
            OnMessageControllerStatus(String.Format(@"Register request received for [{0}:{1}] ==> {2}", type.FullName, callbackUrl, result)); 
            return result;
        }

        /// <summary>
        /// Unregisters a client url from receiving messages of a specific type; 
        /// callbackUrl is published to consumers via ClientRegistrationsChanged event.
        /// </summary>
        /// <param name="type">Message type to unregister.</param>
        /// <param name="callbackUrl">Remoting URI used to connect to consumer.</param>
        public WhyBool UnregisterForApplicationMessages(Type type, string callbackUrl)
        {
            WhyBool result = new WhyBool(true);
            if (_appMsgDistributor == null)
            {
                result.Value = false;
                result.Reason.Append("No ApplicationMessageDistributor is configured.");
            }
            else result = _appMsgDistributor.Unregister(type, callbackUrl);
            OnMessageControllerStatus(String.Format(@"Unregister request received for [{0}:{1}] ==> {2}", type.FullName, callbackUrl, result));
            return result;
        }

        public ApplicationMessageRegistrationStatii CheckRegistrationsForApplicationMessages(IEnumerable<Type> messageTypes, string callbackUrl)
        {
            ApplicationMessageRegistrationStatii response = new ApplicationMessageRegistrationStatii(messageTypes, callbackUrl);
            Dictionary<Type, List<string>> registrations = _appMsgDistributor.GetRegistrations();
            foreach (ApplicationMessageRegistrationStatus status in response.Statii)
            {
                if (registrations.ContainsKey(status.Type))
                {
                    bool isRegistered = false;
                    foreach (string regUrl in registrations[status.Type])
                    {
                        if (regUrl.Equals(callbackUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            isRegistered = true;
                            break;
                        }
                    }
                    response.OverallResponse &= isRegistered;
                    if (isRegistered)
                    {
                        status.Status = true;
                    }
                    else
                    {
                        status.Status = false;
                        status.Status.Reason.Append("Message type not registered for callback.");
                    }
                }
                else
                {
                    status.Status = false;
                    status.Status.Reason.Append("Message type not registered.");
                }
            }
            return response;
        }

        public Dictionary<Type, List<string>> GetApplicationRegistrations()
        {
            Dictionary<Type, List<string>> clients = new Dictionary<Type, List<string>>();
            if (_appMsgDistributor != null)
            {
                clients = _appMsgDistributor.GetRegistrations();
            }
            return clients;
        }

        protected virtual void OnClientRegistrationsChanged()
        {
            if (ClientRegistrationsChanged != null)
            {
                ClientRegistrationsChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Properties

        public IApplicationMessageSink ApplicationMessageHandler
        {
            get { return _appMsgSink as IApplicationMessageSink; }
        }

        #endregion

        #region EventDelegates

        /// <summary>
        /// Signals interested listener this controller's state has changed.
        /// </summary>
        protected virtual void OnMessageControllerStatus(string status)
        {
            _log.Debug(status);
            if (MessageControllerStatus != null)
            {
                MessageControllerStatus(this, new MessageControllerStatusEventArgs(status));
            }
        }

        /// <summary>
        /// Signals interested listener a message destination failed and the message was
        /// recorded to the admin queue, if there is one.
        /// </summary>
        /// <param name="reason">The message describing the destination failure.</param>
        protected virtual void OnDistributionFailure(string reason)
        {
            if (DistributionFailure != null)
            {
                DistributionFailure(this, new DistributionFailureEventArgs(reason));
            }
        }

        #endregion

        #region Implementation

        private void pulse(object state)
        {
            lock (_queueLock)
            {
                Monitor.Pulse(_queueLock);
            }
        }

        private void pulseAppQs(object state)
        {
            lock (_appQueueLock)
            {
                Monitor.Pulse(_appQueueLock);
            }
        }

        private static string getSubQueuePath(ApplicationMessage msg)
        {
            string subQName = @"central controller";
            if (msg.FailedRecipients.Count > 0)
            {
                subQName = msg.FailedRecipients[0];
            }
            subQName = Path.Combine(getAppSubQPath(msg.Queue), Utilities.FormatForFileName(subQName, '-', true));

            return subQName;
        }

        private void watchQueues()
        {
            _log.Debug("Starting watcher");
            while (_running)
            {
                try
                {
                    lock (_queueLock)
                    {
                        CheckQueueHandler handler = null;
                        foreach (QueueConfigElement q in _config.Queues)
                        {
                            _log.DebugFormat(string.Format(@"Message controller checking queue: {0}", q.Name));
                            OnMessageControllerStatus(String.Format(@"Message controller checking queue: {0}", q.Name));
                            handler = new CheckQueueHandler(checkQueueExclusive);
                            handler.BeginInvoke(q, new AsyncCallback(checkQueueComplete), handler);
                        }
                        if (_lastCleanup <= DateTime.Today.Subtract(TimeSpan.FromDays(1)))
                        {
                            _lastCleanup = DateTime.Today;
                            OnMessageControllerStatus(String.Format(@"Cleaning up queues - keeping {0} days.", _config.ArchiveDays));
                            VoidVoid cleaner = new VoidVoid(cleanupQueues);
                            cleaner.BeginInvoke(new AsyncCallback(cleanupQueuesComplete), cleaner);
                        }
                        if (_config.RetryInterval != 0) _timer.Change((int)(_config.RetryInterval * 1000), Timeout.Infinite);
                        Monitor.Wait(_queueLock);
                    }
                }
                catch (Exception e)
                {
                    _log.Error(new MessagingException(Resources.ERR_MESSAGING_CHECKING_QUEUES, e));
                }
            }
            _log.Debug("Stop signal received.");
        }

        private void watchQueuesCompleted(IAsyncResult result)
        {
            VoidVoid watcher = result.AsyncState as VoidVoid;
            if (watcher != null)
            {
                try
                {
                    watcher.EndInvoke(result);
                }
                catch (Exception e)
                {
                    _log.ErrorFormat(Resources.ERR_MESSAGING_WATCHER_FAILED, e);
                }
            }
        }
        private void watchAppQueues()
        {
            _log.Debug("Starting watcher");
            while (_running)
            {
                try
                {
                    lock (_appQueueLock)
                    {
                        CheckQueueHandler handler = null;
                        foreach (QueueConfigElement q in _config.Queues)
                        {
                            if (IsApplicationQueue(q))
                            {
                                _log.DebugFormat(string.Format(@"Message controller checking app queue: {0}", q.Name));
                                OnMessageControllerStatus(String.Format(@"Message controller checking app queue: {0}", q.Name));

                                handler = new CheckQueueHandler(checkAppQueueExclusive);
                                handler.BeginInvoke(q, new AsyncCallback(checkQueueComplete), handler);
                            }
                        }
                        if (_config.AppMsgRetryInterval != 0) _appTimer.Change((int)(_config.AppMsgRetryInterval * 1000), Timeout.Infinite);
                        Monitor.Wait(_appQueueLock);
                    }
                }
                catch (Exception e)
                {
                    _log.Error(new MessagingException(Resources.ERR_MESSAGING_CHECKING_QUEUES, e));
                }
            }
            _log.Debug("Stop signal received.");
        }

        private void watchAppQueuesCompleted(IAsyncResult result)
        {
            VoidVoid watcher = result.AsyncState as VoidVoid;
            if (watcher != null)
            {
                try
                {
                    watcher.EndInvoke(result);
                }
                catch (Exception e)
                {
                    _log.ErrorFormat(Resources.ERR_MESSAGING_WATCHER_FAILED, e);
                }
            }
        }

        private void cleanupQueues()
        {
            foreach (QueueConfigElement config in _config.Queues)
            {
                cleanupQueue(config.Name);
            }
        }

        private void cleanupQueue(string queue)
        {
            DirectoryInfo archivedir = new DirectoryInfo(getArchivePath(queue));

            cleanDir(archivedir);

            DirectoryInfo errordir = new DirectoryInfo(getErrorPath(queue));
            cleanDir(errordir);

            // clean orphans
            string[] orphandirs = Directory.GetDirectories(Path.Combine(_config.ResolvedRootPath, OrphansPath));
            foreach (string dir in orphandirs)
            {
                DirectoryInfo orphandir = new DirectoryInfo(dir);
                cleanDir(orphandir);
            }
        }

        private void cleanDir(DirectoryInfo dir)
        {
            FileInfo[] files = dir.GetFiles("*.*");
            DateTime removeOld = DateTime.Today.Subtract(TimeSpan.FromDays(_config.ArchiveDays));
            foreach (FileInfo file in files)
            {
                if (file.CreationTime < removeOld)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception e)
                    {
                        _log.Error(String.Format(Resources.ERR_MESSAGING_CLEANING_PATH, file.FullName), e);
                    }
                }
            }
        }

        private void cleanupQueuesComplete(IAsyncResult result)
        {
            VoidVoid cleaner = result.AsyncState as VoidVoid;
            if (cleaner != null)
            {
                try
                {
                    cleaner.EndInvoke(result);
                }
                catch (Exception e)
                {
                    _log.Error(Resources.ERR_MESSAGING_CLEANING_QUEUES, e);
                }
            }
        }
        private void checkQueueExclusive(QueueConfigElement queue)
        {
            lock (queue)
            {
                checkQueue(queue);
            }
        }

        private void checkAppQueueExclusive(QueueConfigElement queue)
        {
            lock (queue)
            {
                checkAppQueue(queue);
            }
        }

        private void checkQueue(QueueConfigElement queue)
        {
            string qDir = getQueuePath(queue.Name);
            DirectoryInfo queueInfo = new DirectoryInfo(qDir);
            FileInfo[] msgs = queueInfo.GetFiles();

            // files are sorted to keep messages in order if need be.
            Array.Sort(msgs, new FileComparer(FileComparer.CompareByProperty.CreationTime));

            OnMessageControllerStatus(String.Format("Found {0} messages (all incomplete states) in the {1} queue.", msgs.Length, queue.Name));
            Message msg = null;
            bool hasError = false;
            MessageConfigElement typeConfig;
            ProtocolConfigElement protConfig;
            HandlerInvocationHandler handler;
            foreach (FileInfo message in msgs)
            {
                hasError = false;
                FileStream stream = null;

                OnMessageControllerStatus(String.Format(@"Processing message: {0}", message.FullName));
                try
                {
                    stream = File.Open(message.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

                    if (message.Extension.Equals(String.Format(@".{0}", XmlExt), StringComparison.InvariantCultureIgnoreCase))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(Message));
                        msg = xs.Deserialize(stream) as Message;
                    }
                    else
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        msg = bf.Deserialize(stream) as Message;
                    }

                    if (msg == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_MESSAGE_DESERIALIZATION, message.FullName));
                }
                catch (MessagingException me)
                {
                    _log.Error(@"Unable to load message.", me);
                    hasError = true;
                }
                catch (Exception e)
                {
                    _log.Error(String.Format(@"An error occurred while deserializing message [{0}]", message.FullName), e);
                    hasError = true;
                }
                finally
                {
                    if (stream != null) stream.Close();
                    stream = null;
                }

                if (hasError)
                {
                    message.MoveTo(Path.Combine(getErrorPath(queue.Name), message.Name));
                    continue;
                }

                bool allDelivered = true;
                bool thisDelivered = false;
                bool alreadySent = false, alreadyErrored = false, encounteredSupportedMsgType = false;

                if (msg.Type == MessageType.Undefined)
                {
                    DeliveryStatus undefinedError = new DeliveryStatus();
                    undefinedError.Delivered.Value = false;
                    undefinedError.Delivered.Reason.AppendFormat(Resources.ERR_MESSAGING_TYPE_UNDEFINED, msg.Id.ToString());
                    msg.DeliveryHistory.Add(undefinedError);
                    FileInfo undefinedErrorFile = getMessageErrorFile(queue.Name, msg);
                    writeMessage(undefinedErrorFile, msg);
                    message.Delete();
                    _log.Warn(undefinedError.Delivered.Reason.ToString());
                    continue;
                }

                foreach (MessageType supportedType in Enum.GetValues(typeof(MessageType)))
                {
                    if (supportedType == msg.Type)
                    {
                        encounteredSupportedMsgType = true;
                        typeConfig = queue.MessageConfigs[msg.Type];
                        if (typeConfig == null)
                        {
                            OnMessageControllerStatus(string.Format(Resources.ERR_MESSAGING_UNCONFIGURED_TYPE, supportedType));
                            DeliveryStatus typeError = new DeliveryStatus();
                            typeError.Delivered.Value = false;
                            typeError.Delivered.Reason.AppendFormat(Resources.ERR_MESSAGING_UNCONFIGURED_TYPE, supportedType);
                            msg.DeliveryHistory.Add(typeError);
                            FileInfo errorfile = getMessageErrorFile(queue.Name, msg);
                            writeMessage(errorfile, msg);
                            message.Delete();
                            _log.Warn(typeError.Delivered.Reason.ToString());
                        }
                        else
                        {

                            foreach (ProtocolRefConfigElement protRef in typeConfig.ProtocolRefs)
                            {
                                protConfig = _config.Protocols[protRef.Protocol];
                                if (isProtocolInProgress(msg, queue, protConfig.Protocol)) { allDelivered = false; continue; }
                                alreadySent = hasProtocolDelivered(msg, queue, protConfig.Protocol);
                                alreadyErrored = hasProtocolErrored(msg, queue, protConfig.Protocol);
                                _log.DebugFormat(@"Processing protocol [{0}] for msg [{1}]; found sent = {2}, errored = {3}", protRef.Protocol, msg.Id.ToString(), alreadySent, alreadyErrored);
                                thisDelivered = alreadySent | alreadyErrored;
                                allDelivered &= thisDelivered;
                                if (!thisDelivered)
                                {
                                    // mark message as sending on this protocol
                                    deliveryInProgress(queue.Name, msg, protConfig.Protocol);

                                    handler = new HandlerInvocationHandler(invokeHandler);
                                    if (queue.Synchronous)
                                    {
                                        try
                                        {
                                            DeliveryStatus result = handler(msg, protConfig, protRef);
                                            updateStatus(msg, queue, result);
                                        }
                                        catch (Exception e)
                                        {
                                            updateStatus(msg, queue, new DeliveryStatus(protConfig.Protocol, new WhyBool(false, e.Message)));
                                        }
                                    }
                                    else
                                    {
                                        handler.BeginInvoke(msg, protConfig, protRef,
                                            new AsyncCallback(invokeHandlerComplete), new AsyncMessageState(msg, queue, protConfig.Protocol));
                                    }
                                }
                            }

                            if (allDelivered)
                            {
                                moveFromPending(msg, queue);
                            }
                        }
                    }
                }
                if (!encounteredSupportedMsgType)
                {
                    DeliveryStatus typeError = new DeliveryStatus();
                    typeError.Delivered.Value = false;
                    typeError.Delivered.Reason.AppendFormat(Resources.ERR_MESSAGING_UNKNOWN_TYPE, msg.Type.ToString());
                    msg.DeliveryHistory.Add(typeError);
                    FileInfo errorfile = getMessageErrorFile(queue.Name, msg);
                    writeMessage(errorfile, msg);
                    message.Delete();
                    _log.Warn(typeError.Delivered.Reason.ToString());
                }
            }
        }

        /// <summary>
        /// Processes active queue for ApplicationMessages.  Each top-level directory under the queue references a
        /// single target of ApplicationMessages.  Each of those target directories contains two subdirs: pending and
        /// inprogress.
        /// </summary>
        /// <param name="queue"></param>
        private void checkAppQueue(QueueConfigElement queue)
        {
            string appQDir = getAppSubQPath(queue.Name);
            string fullAppQDir = Path.Combine(_config.ResolvedRootPath, appQDir);
            DirectoryInfo appQInfo = new DirectoryInfo(fullAppQDir);

            // subdirs will correspond to the recipient name for each message stored therein
            DirectoryInfo[] appMsgSubQs = appQInfo.GetDirectories();

            ApplicationMessage msg = null;
            FileStream stream = null;
            foreach (DirectoryInfo subq in appMsgSubQs)
            {
                DirectoryInfo subQPending = new DirectoryInfo(Path.Combine(subq.FullName, PendingPart));
                if (subQPending.Exists)
                {
                    FileInfo[] appMsgs = subQPending.GetFiles();

                    OnMessageControllerStatus(String.Format(@"Found {0} app messages (all incomplete states) in the {1} queue.", appMsgs.Length, appQDir));
                    if (appMsgs.Length == 0) continue;

                    // files are sorted to keep messages in order if need be.
                    Array.Sort(appMsgs, new FileComparer(FileComparer.CompareByProperty.CreationTime));

                    FileInfo message = appMsgs[0];

                    try
                    {
                        msg = readAppMsg(message);
                        if (msg == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_MESSAGE_DESERIALIZATION, message.FullName));
                    }
                    catch (Exception e)
                    {
                        _log.Error(String.Format(@"An error occurred while deserializing message [{0}]", message.FullName), e);
                        Directory.CreateDirectory(getErrorPath(appQDir));
                        message.MoveTo(Path.Combine(getErrorPath(appQDir), message.Name));
                        continue;
                    }

                    // no need to requeue resync messages.  they will be regenerated if the queue depth
                    // is exceeded again.
                    bool isResyncMsg = (msg is ResyncMessage);

                    bool overTtl;
                    TimeSpan age = DateTime.Now.Subtract(message.CreationTime);
                    overTtl = _config.AppMsgTtl > 0 && age > TimeSpan.FromSeconds(_config.AppMsgTtl);
                    bool targetOverDepth = _config.AppMsgResynchDepth > 0 && appMsgs.Length > _config.AppMsgResynchDepth;
                    if (!isResyncMsg && (overTtl | targetOverDepth))
                    {
                        // consolidate all messages in the queue to a single resync message; discarding contents of messages cleaned up
                        string recipient = null;
                        if (_appMsgDistributor != null && msg.FailedRecipients.Count > 0)
                        {
                            recipient = msg.FailedRecipients[0];
                        }
                        List<Type> types = new List<Type>();
                        foreach (FileInfo appmsg in appMsgs)
                        {
                            try
                            {
                                msg = readAppMsg(appmsg);
                                if (msg != null) types.Add(msg.GetType());
                                appmsg.Delete();
                            }
                            catch (Exception e)
                            {
                                _log.ErrorFormat(@"Unable to read or delete application message [{0}] for resync: [{1}]", appmsg.FullName, e);
                            }
                        }

                        // log resync message
                        StringBuilder stays = new StringBuilder();
                        if (targetOverDepth) stays.AppendLine("Queue depth has been reached.");
                        if (overTtl) stays.AppendLine(string.Format(@"Oldest message reached TTL ({0}).", age));
                        _log.InfoFormat(@"Creating ResyncMessage: {0}", stays);
                        ResyncMessage remsg = new ResyncMessage(stays.ToString(), types);
                        Distribute(remsg);
                    }
                    else
                    {
                        // process messages normally
                        bool hasError = false;
                        foreach (FileInfo message2 in appMsgs)
                        {
                            hasError = false;
                            stream = null;

                            OnMessageControllerStatus(String.Format(@"Reprocessing app message: {0}", message2.FullName));
                            try
                            {
                                msg = readAppMsg(message2);
                                if (msg == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_MESSAGE_DESERIALIZATION, message2.FullName));
                            }
                            catch (MessagingException me)
                            {
                                _log.Error(@"Unable to load message.", me);
                                hasError = true;
                            }
                            catch (Exception e)
                            {
                                _log.Error(String.Format(@"An error occurred while deserializing message [{0}]", message2.FullName), e);
                                hasError = true;
                            }
                            finally
                            {
                                if (stream != null) stream.Close();
                                stream = null;
                            }

                            if (hasError)
                            {
                                Directory.CreateDirectory(getErrorPath(appQDir));
                                message2.MoveTo(Path.Combine(getErrorPath(appQDir), message2.Name));
                                continue;
                            }

                            if (msg.Type == MessageType.Application)
                            {
                                string recipient = null;
                                if (msg.FailedRecipients.Count > 0)
                                {
                                    recipient = msg.FailedRecipients[0];
                                }

                                DeliveryStatus status = null;
                                if (recipient == null)
                                {
                                    status = Distribute(msg);
                                }
                                else
                                {
                                    if (_appMsgDistributor == null)
                                    {
                                        string reason = String.Format(@"A queued message was found for recipient [{0}], but no distributor is available to deliver it.", recipient);
                                        _log.Warn(reason);
                                        status = new DeliveryStatus(MessagingProtocols.Application, new WhyBool(false, reason));
                                    }
                                    else
                                    {
                                        status = ((IMessageHandler)_appMsgDistributor).Deliver(msg, null, null);
                                    }
                                }
                                if (status.Delivered)
                                {
                                    message2.Delete();
                                    if (isResyncMsg) unmarkQInResync(subQPending.FullName);
                                }
                                else
                                {
                                    msg.DeliveryHistory.Add(status);
                                    writeMessage(message2, msg);
                                }
                            }
                            else
                            {
                                DeliveryStatus status = new DeliveryStatus();
                                status.Delivered.Value = false;
                                status.Delivered.Reason.AppendFormat(Resources.ERR_MESSAGING_TYPE_UNDEFINED, msg.Id.ToString());
                                msg.DeliveryHistory.Add(status);
                                FileInfo errorfile = getMessageErrorFile(appQDir, msg);
                                Directory.CreateDirectory(getErrorPath(appQDir));
                                writeMessage(errorfile, msg);
                                message2.Delete();
                                _log.Warn(status.Delivered.Reason.ToString());
                            }
                        }
                    }
                }
            }
        }

        private static ApplicationMessage readAppMsg(FileInfo serialized)
        {
            ApplicationMessage signalMessage = null;
            FileStream stream = null;
            try
            {
                stream = File.Open(serialized.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

                if (serialized.Extension.Equals(String.Format(@".{0}", XmlExt), StringComparison.InvariantCultureIgnoreCase))
                {
                    XmlSerializer xs = new XmlSerializer(typeof (ApplicationMessage));
                    signalMessage = xs.Deserialize(stream) as ApplicationMessage;
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    signalMessage = bf.Deserialize(stream) as ApplicationMessage;
                }
            }
            finally
            {
                if (stream != null) stream.Close();
            }
            return signalMessage;
        }

        private static void markQInResync(string subqueuepath)
        {
            string resyncFile = Path.Combine(subqueuepath, ResyncMessage.ResyncMessageName);
            if (!File.Exists(resyncFile)) File.Create(resyncFile).Close();
        }

        private static void unmarkQInResync(string subqueuepath)
        {
            File.Delete(Path.Combine(subqueuepath, ResyncMessage.ResyncMessageName));
        }

        private static bool isQInResync(string subqueuepath)
        {
            return File.Exists(Path.Combine(subqueuepath, ResyncMessage.ResyncMessageName));
        }

        private DeliveryStatus invokeHandler(Message message, ProtocolConfigElement typeConfig, ProtocolRefConfigElement addressConfig)
        {
            /* addresses are provided by the notify method by convention or configuration; if they are null, then the controller logic resolves them */

            Type handlerType = Type.GetType(typeConfig.MessageHandlerType);
            IMessageHandler handler = Activator.CreateInstance(handlerType) as IMessageHandler;
            if (handler == null)
            {
                throw new MessagingException(String.Format(Resources.ERR_MESSAGING_INVALID_HANDLER_TYPE, handlerType.FullName));
            }
            handler.Controller = this;

            OnMessageControllerStatus(String.Format(@"Attempting delivery of message {0} over the {1} protocol.", message.Id.ToString(), typeConfig.Protocol));
            MessagingAddress sender;
            List<MessagingAddress> recipients;
            resolveAddresses(addressConfig, message.Queue, message.Type, typeConfig.Protocol, out sender, out recipients);
            return handler.Deliver(message, sender, recipients);
        }

        private void resolveAddresses(ProtocolRefConfigElement config, string queueName, MessageType messageType, MessagingProtocols protocol, out MessagingAddress sender, out List<MessagingAddress> recipients)
        {
            DateTime resolveStart = DateTime.Now;

            IAddressResolver targetResolver = _defaultResolver;  // set to the type indicated by definition in the message config or the default configured

            if (config.Sender == null || String.IsNullOrEmpty(config.Sender.Name))
            {
                // no sender defined on the parent protocol config (<messageType name="blah"><protocol ref="blah1"> </protocol></messageType>) element.

                if (config.SenderRef == null || String.IsNullOrEmpty(config.SenderRef.Name))
                {
                    throw new MessagingException(String.Format(Resources.ERR_MESSAGING_NOSENDER, queueName, messageType));
                }
                if (isResolverRefValid(config.SenderRef.ResolverRef))
                    targetResolver = getResolver(config, config.SenderRef.ResolverRef);
                if (targetResolver == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_NORESOLVER, queueName, messageType, "senderRef"));
                sender = targetResolver.ResolveAddress(config.SenderRef.Name, protocol);
                if (sender == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_ADDR_RESOLUTION_FAILED, queueName, messageType, config.SenderRef.Name, targetResolver.GetType().FullName));
            }
            else
            {
                sender = new MessagingAddress(config.Sender);
            }


            recipients = new List<MessagingAddress>();

            // no recipients are OK, as long as we got addrefs or recipient refs below

            if (config.Recipients != null && config.Recipients.Count > 0)
            {
                foreach (MessagingAddressElement recip in config.Recipients)
                {
                    recipients.Add(new MessagingAddress(recip));
                }
            }

            if (config.RecipientRefs != null && config.RecipientRefs.Count > 0)
            {
                // if a type specific resolver is defined hang onto it and use when resolving individual recipient refs
                IAddressResolver typeSpecificResolver = null;
                if (isResolverRefValid(config.RecipientRefs.ResolverRef))
                    typeSpecificResolver = getResolver(config, config.RecipientRefs.ResolverRef);
                if (typeSpecificResolver == null) typeSpecificResolver = _defaultResolver;

                foreach (MessagingAddressRefElement recip in config.RecipientRefs)
                {
                    // if targetResolver is null at this point none of the message type, protocol or resolver configurations
                    // specified an implementation to use to resolve the requested configured address to an implementation-specific address.
                    // throw.
                    
                    targetResolver = null;
                    if (isResolverRefValid(recip.ResolverRef))
                        targetResolver = getResolver(config, recip.ResolverRef);
                    if (targetResolver == null) targetResolver = typeSpecificResolver;
                    if (targetResolver == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_NORESOLVER, queueName, messageType, "recipientRef"));
                    MessagingAddress recipient = targetResolver.ResolveAddress(recip.Name, protocol);
                    if (recipient == null)
                    {
                        _log.WarnFormat("Message recipient [{0}] on the [{1}] queue and [{2}] message type could not be resolved by [{3}]; excluded from delivery.",
                            recip.Name, queueName, messageType, targetResolver.GetType().FullName);
                    }
                    else
                    {
                        recipients.Add(recipient);
                    }
                }
            }

            if (config.RecipientGroupRefs != null && config.RecipientGroupRefs.Count > 0)
            {
                IAddressResolver typeSpecificResolver = null;
                if (isResolverRefValid(config.RecipientGroupRefs.ResolverRef))
                    typeSpecificResolver = getResolver(config, config.RecipientGroupRefs.ResolverRef);
                if (typeSpecificResolver == null) typeSpecificResolver = _defaultResolver;

                foreach (MessagingGroupRefElement recip in config.RecipientGroupRefs)
                {
                    if (isResolverRefValid(recip.ResolverRef))
                        targetResolver = getResolver(config, recip.ResolverRef);
                    if (targetResolver == null) targetResolver = typeSpecificResolver;
                    if (targetResolver == null) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_NORESOLVER, queueName, messageType, "recipientGrpRef"));

                    List<MessagingAddress> grpaddresses = targetResolver.ResolveGroup(recip.Name, protocol);
                    if (grpaddresses == null || grpaddresses.Count == 0)
                    {
                        _log.WarnFormat("Message group [{0}] on the [{1}] queue and [{2}] message type had no addresses resolved by [{3}].",
                            recip.Name, queueName, messageType, targetResolver.GetType().FullName);
                    }
                    else
                    {
                        recipients.AddRange(grpaddresses);
                    }
                }
            }

            if (recipients.Count == 0) throw new MessagingException(String.Format(Resources.ERR_MESSAGING_NORECIP, queueName, messageType));

            _log.InfoFormat(@"Resolving [{0}] addresses took [{1}]", recipients.Count + 1, DateTime.Now.Subtract(resolveStart));
        }

        private bool isResolverRefValid(string resolverRef)
        {
            bool refIsNotNull = !string.IsNullOrEmpty(resolverRef);
            bool refIsValid = false;
            foreach (AddressResolverConfigElement resolver in _config.AddressResolvers)
            {
                if (resolver.Name.Equals(resolverRef))
                {
                    refIsValid = true;
                    break;
                }
            }

            return refIsNotNull & refIsValid;
        }

        private IAddressResolver getResolver(ProtocolRefConfigElement config, string addressResolverRef)
        {
            if (config == null) return null;

            IAddressResolver resolver = null;

            AddressResolverConfigElement resolverconfig = null;
            string cfgRef = config.ResolverRef;
            if (isResolverRefValid(addressResolverRef)) cfgRef = addressResolverRef;
            if (isResolverRefValid(cfgRef))
            {
                resolverconfig = _config.AddressResolvers[cfgRef];
            }

            if (resolverconfig != null)
            {
                Type t = Type.GetType(resolverconfig.AddressResolverType);
                if (t != null)
                    resolver = Activator.CreateInstance(t) as IAddressResolver;
            }

            return resolver;
        }

        private bool hasProtocolDelivered(Message message, QueueConfigElement queueConfig, MessagingProtocols protocol)
        {
            string[] files = Directory.GetFiles(getStatusPath(queueConfig.Name), string.Format(@"{2}.{0}.{1}.*", protocol, DeliveredPart, message.Id.ToString()));

            _log.DebugFormat(@"hasProtocolDelivered found [{0}] status files for msg [{1}] on protocol [{2}]", files.Length, message.Id.ToString(), protocol.ToString());
            return files.Length != 0;
        }

        private bool hasProtocolErrored(Message message, QueueConfigElement queueConfig, MessagingProtocols protocol)
        {
            string[] files = Directory.GetFiles(getStatusPath(queueConfig.Name), string.Format(@"{2}.{0}.{1}.*", protocol, ErroredPart, message.Id.ToString()));

            _log.DebugFormat(@"hasProtocolErrored found [{0}] status files for msg [{1}] on protocol [{2}]", files.Length, message.Id.ToString(), protocol.ToString());
            return files.Length != 0;
        }

        private bool isProtocolInProgress(Message message, QueueConfigElement queueConfig, MessagingProtocols protocol)
        {
            FileInfo inprogressStatus = getDeliveryInProgressFile(queueConfig.Name, message, protocol);
            return inprogressStatus.Exists;
        }

        /// <summary>
        /// Moves the in-progress delivery status of a message back to pending.
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="message"></param>
        /// <param name="protocol"></param>
        private void deliveryFinished(string queue, Message message, MessagingProtocols protocol)
        {
            FileInfo queueInProgressStatus = getDeliveryInProgressFile(queue, message, protocol);

            FileInfo queuePendingStatusFile = getPendingStatusFile(queue, message, protocol);

            queueInProgressStatus.MoveTo(queuePendingStatusFile.FullName);
        }

        /// <summary>
        /// Update the delivery status to indicate an in-progress attempt to notify 
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="message"></param>
        /// <param name="protocol"></param>
        private void deliveryInProgress(string queue, Message message, MessagingProtocols protocol)
        {
            FileInfo queuePendingStatusFile = getPendingStatusFile(queue, message, protocol);
            FileInfo queueInProgressStatusFile = getDeliveryInProgressFile(queue, message, protocol);

            if (queuePendingStatusFile.Exists)
            {
                queuePendingStatusFile.MoveTo(queueInProgressStatusFile.FullName);
            }
            else
            {
                writeMessageStatus(queueInProgressStatusFile, new DeliveryStatusList());
            }
        }

        private void invokeHandlerComplete(IAsyncResult result)
        {
            System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult) result;
            HandlerInvocationHandler handler = asyncResult.AsyncDelegate as HandlerInvocationHandler;
            if (handler != null)
            {
                AsyncMessageState state = result.AsyncState as AsyncMessageState;
                try
                {
                    if (state == null) throw new InvalidOperationException(@"THERE'S A BUG IN THE CALLER! (could be an assert)");

                    DeliveryStatus result2 = handler.EndInvoke(result);
                    updateStatus(state.Message, state.Config, result2);
                }
                catch (Exception e)
                {
                    if (state == null || state.Message == null)
                    {
                        _log.Error(Resources.ERR_MESSAGING_HANDLER_FAILED, e);
                    }
                    else updateStatus(state.Message, state.Config, new DeliveryStatus(state.Protocol, new WhyBool(false, e.Message)));
                }
            }
        }

        private void moveFromPending(Message message, QueueConfigElement config)
        {
            FileInfo archive = null;

            FileInfo staging = null;
            FileInfo pending = null;
            DeliveryStatusList history = null;
            MessageConfigElement typeConfig = null;
            bool protocolhasError = false;
            foreach (MessageType supportedType in Enum.GetValues(typeof(MessageType)))
            {
                if (supportedType == message.Type)
                {
                    typeConfig = config.MessageConfigs[supportedType];
                    if (typeConfig == null)
                    {
                        continue;
                    }
                    foreach (ProtocolRefConfigElement protRef in typeConfig.ProtocolRefs)
                    {
                        pending = getDeliveredStatusFile(config.Name, message, _config.Protocols[protRef.Protocol].Protocol);
                        if (!pending.Exists)
                        {
                            pending = getErroredStatusFile(config.Name,message,_config.Protocols[protRef.Protocol].Protocol);
                            if (!pending.Exists) _log.WarnFormat(@"The (assumed) error status file does not exist: {0}", pending.FullName);
                            protocolhasError = true;
                        }
                        history = getMessageStatus(pending);
                        message.DeliveryHistory.AddRange(history);
                        pending.Delete();
                    }
                }
            }
            if (protocolhasError)
            {
                archive = getMessageErrorFile(config.Name, message);
            }
            else
            {
                archive = getMessageArchiveFile(config.Name, message);
            }
            _log.DebugFormat(@"Moving to archive: {0}", archive.FullName);
            writeMessage(archive, message);
            staging = getMessageFile(config.Name, message);
            staging.Delete();
        }

        private void updateStatus(Message msg, QueueConfigElement qConfig, DeliveryStatus status)
        {
            FileInfo inprogressStatusFile = getDeliveryInProgressFile(qConfig.Name, msg, status.Protocol);
            DeliveryStatusList deliverystatii = getMessageStatus(inprogressStatusFile);

            _log.DebugFormat(@"Adding to message history [{0}].  Count before: {1}", msg.Id.ToString(), deliverystatii.Count);
            deliverystatii.Add(status);

            FileInfo statusFile = null;
            if (status.Delivered)
            {
                statusFile = getDeliveredStatusFile(qConfig.Name, msg, status.Protocol);
                writeMessageStatus(statusFile, deliverystatii);
            }
            else
            {
                if (msg.Type == MessageType.MessagingConfiguration)
                {
                    // semaphore messages only get one shot since there is no recoverable
                    // path for a bad address to have a good semaphore message delivered
                    statusFile = getErroredStatusFile(qConfig.Name, msg, status.Protocol);
                    writeMessageStatus(statusFile, deliverystatii);
                }
                else
                {
                    if (_config.RetryCount > 0)
                    {
                        if (deliverystatii.Count > _config.RetryCount)
                        {
                            statusFile = getErroredStatusFile(qConfig.Name, msg, status.Protocol);
                            writeMessageStatus(statusFile, deliverystatii);
                        }
                        else
                        {
                            statusFile = getPendingStatusFile(qConfig.Name, msg, status.Protocol);
                            writeMessageStatus(statusFile, deliverystatii);
                        }
                    }
                    else
                    {
                        statusFile = getPendingStatusFile(qConfig.Name, msg, status.Protocol);
                        writeMessageStatus(statusFile, deliverystatii);
                    }
                }
            }

            inprogressStatusFile.Delete();
        }

        private static void writeMessage(FileInfo msgFile, Message message, bool overwrite)
        {
            FileStream stream = null;
            try
            {
                if (!msgFile.Exists | overwrite)
                {
                    FileMode writeMode = (overwrite ? FileMode.Create : FileMode.CreateNew);
                    if (msgFile.Extension.Equals(String.Format(@".{0}", XmlExt)))
                    {
                        stream = msgFile.Open(writeMode, FileAccess.Write, FileShare.None);
                        XmlSerializer xs = new XmlSerializer(typeof(Message));
                        xs.Serialize(stream, message);
                    }
                    else
                    {
                        stream = msgFile.Open(writeMode, FileAccess.Write, FileShare.None);
                        BinaryFormatter bf = new BinaryFormatter();
                        bf.Serialize(stream, message);
                    }
                }
                else
                {
                    _log.ErrorFormat(@"Failed to write message; file already exists (message ID collision).");
                }
            }
            catch (Exception e)
            {
                throw new MessagingException(Resources.ERR_MESSAGING_FATAL_QUEUE_ERROR, e);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Flush();
                    stream.Close();
                }
            }
        }

        private static void writeMessage(FileInfo msgFile, Message message)
        {
            writeMessage(msgFile, message, false);
        }

        private void writeMessageStatus(FileInfo statusFile, DeliveryStatusList history)
        {
            _log.DebugFormat(@"Writing message history [{0}].  Count: {1}", statusFile.Name, history.Count);
            FileStream stream = null;
            try
            {
                stream = statusFile.Open(FileMode.Create, FileAccess.Write, FileShare.Read);
                if (statusFile.Extension.Equals(String.Format(@".{0}", XmlExt)))
                {
                    XmlSerializer xs = new XmlSerializer(history.GetType());
                    xs.Serialize(stream, history);
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(stream, history);
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Flush();
                    stream.Close();
                }
            }
        }

        private DeliveryStatusList getMessageStatus(FileInfo statusFile)
        {
            DeliveryStatusList history = new DeliveryStatusList();
            if (statusFile.Exists)
            {
                FileStream stream = null;
                try
                {
                    if (statusFile.Extension.Equals(String.Format(@".{0}", XmlExt)))
                    {
                        stream = statusFile.Open(FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
                        XmlSerializer xs = new XmlSerializer(typeof(DeliveryStatusList));
                        history = xs.Deserialize(stream) as DeliveryStatusList;
                    }
                    else
                    {
                        stream = statusFile.Open(FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
                        BinaryFormatter bf = new BinaryFormatter();
                        history = bf.Deserialize(stream) as DeliveryStatusList;
                    }
                }
                finally
                {
                    if (stream != null) stream.Close();
                }
            }
            return history;
        }

        private DeliveryStatusList getMessageStatus(Message message, QueueConfigElement config, MessagingProtocols protocol)
        {
            FileInfo statusFile = getPendingStatusFile(config.Name, message, protocol);
            return getMessageStatus(statusFile);
        }

        private DeliveryStatusList getMessageStatus(AsyncMessageState state)
        {
            return getMessageStatus(state.Message, state.Config, state.Protocol);
        }

        private void checkQueueComplete(IAsyncResult result)
        {
            CheckQueueHandler handler = result.AsyncState as CheckQueueHandler;
            if (handler != null)
            {
                try
                {
                    handler.EndInvoke(result);
                }
                catch (Exception e)
                {
                    _log.Error(Resources.ERR_MESSAGING_CHECKING_QUEUES, e);
                }
            }
        }

        private delegate void CheckQueueHandler(QueueConfigElement qConfig);
        private delegate DeliveryStatus HandlerInvocationHandler(Message message, ProtocolConfigElement protocolConfig, ProtocolRefConfigElement addressConfig);

        #endregion
    }
}

#region StaticMessageControllerMethods

namespace RalmeNex.Messaging
{
    public partial class MessageController
    {
        #region Static Variables

        private static readonly string OrphansPath = @"orphans";
        private static readonly string ArchivePath = @"archive";
        private static readonly string QueuedPath = @"pending";
        private static readonly string StatusPath = @"status";
        private static readonly string ErroredPath = @"errors";
        private static readonly string ConfigMsgPath = @"config";
        private static readonly string SubQueuePath = @"subs";
        private static readonly string XmlExt = @"xml";
        private static readonly string DeliveredPart = @"delivered";
        private static readonly string PendingPart = @"pending";
        private static readonly string ErroredPart = @"errored";
        private static readonly string InProgressPart = "inprogress";

        private static MessageController _controller = null;
        private static MessageController _centralController = null;

        /// <summary>
        /// Indicates whether a <c>MessageControllerConfigSection</c> is available and the <c>Enabled</c> flag
        /// is set to <c>true</c>.
        /// </summary>
        public static bool Enabled { get { return !(_config == null) && _config.Enabled; } }

        /// <summary>
        /// Indicates whether a <c>MessageControllerConfigSection</c> is available and the <c>Enabled</c> flag
        /// is set to <c>true</c> and contains a <c>AppMessageHandler</c> element.
        /// </summary>
        public static bool ApplicationMessagingEnabled { get { return Enabled && Instance != null && (Instance.ApplicationMessageHandler != null || !(_appMsgDistributor == null)); } }

        public static bool IsApplicationMessageSink { get { return !(_appMsgSink == null); } }
        public static bool IsApplicationMessageDistributor { get { return !(_appMsgDistributor == null); } }

        public static MessageController Instance { get { return _controller; } }

        private static ILog _log = LogManager.GetLogger(typeof(MessageController));
        
        private static IMessageHandler _appMsgSink = null;
        private static IApplicationMessageDistributor _appMsgDistributor = null;

        private static string _remotingUri = null;
        private static bool _initialized = false;
        private static bool _initializing = false;
        private static volatile object _lock = new object();
        public static readonly string UseInternalNotifControllerSetting = @"UseInternalNotificationController";
        private static readonly string MessageControllerUrlSettingName = @"jaguar.messagecontroller.url";
        private static MessageControllerConfigSection _config = null;
        private static IAddressResolver _defaultResolver = null;

        #endregion

        #region Static Methods

        public static void Notify(string queue, MessageType type, string subject, string body)
        {
            Notify(queue, type, subject, body, null);
        }

        public static void Notify(string queue, MessageType type, string subject, string body, Dictionary<string, object> propertyBag)
        {
            if (_config.Enabled)
            {
                _centralController.EnqueueMessage(queue, type, subject, body, null, propertyBag);
            }
        }

        public static void Notify(string queue, MessageType type, string subject, string body, IEnumerable<string> attachmentNames, Dictionary<string, object> propertyBag)
        {
            if (_config.Enabled)
            {
                _centralController.EnqueueMessage(queue, type, subject, body, attachmentNames, propertyBag);
            }
        }

        public static void Configure(ConfigurationMessage msg)
        {
            if (_config.Enabled)
            {
                _centralController.EnqueueMessage(msg);
            }
        }
        public static DeliveryStatus Distribute(ApplicationMessage msg)
        {
            DeliveryStatus status = null;
            if (_config.Enabled)
            {
                try
                {
                    status = _centralController.SendMessage(msg);
                }
                catch (Exception e)
                {
                    string subqueuepath = MessageController.getSubQueuePath(msg);
                    if (MessageController.isQInResync(getQueuePath(subqueuepath)))
                    {
                        _log.InfoFormat(@"Failed a ResyncMessage and the queue [{0}] is already in resync.  Therefore it will not be requeued; {1}", subqueuepath, e);
                    }
                    else
                    {
                        status = new DeliveryStatus(MessagingProtocols.Application, new RalmeNex.Logic.WhyBool(false, e.Message));
                        msg.DeliveryHistory.Add(status);
                        if (_controller != null) _controller.EnqueueMessage(msg);
                        else
                        {
                            stageMessage(subqueuepath, msg);
                            if (msg is ResyncMessage) markQInResync(getQueuePath(subqueuepath));
                        }
                    }
                }
            }
            return status;
        }

        public static WhyBool Register(Type type, string callbackUrl)
        {
            WhyBool result = new WhyBool(false,@"Messaging disabled.");
            if (_config.Enabled)
            {
                try
                {
                    result = _centralController.RegisterForApplicationMessages(type, callbackUrl);
                }
                catch (Exception e)
                {
                    result.Value = false;
                    result.Reason.AppendLine(e.ToString());
                }
            }
            return result;
        }

        public static WhyBool Unregister(Type type, string callbackUrl)
        {
            WhyBool result = new WhyBool(false, @"Messaging disabled.");
            if (_config.Enabled)
            {
                try
                {
                    result = _centralController.UnregisterForApplicationMessages(type, callbackUrl);
                }
                catch (Exception e)
                {
                    result.Value = false;
                    result.Reason.AppendLine(e.ToString());
                }
            }
            return result;
        }

        public static ApplicationMessageRegistrationStatii CheckMessageRegistrations(IEnumerable<Type> messageTypes)
        {
            ApplicationMessageRegistrationStatii result = new ApplicationMessageRegistrationStatii(messageTypes, RemotingUrl);
            if (_config.Enabled)
            {
                try
                {
                    result = _centralController.CheckRegistrationsForApplicationMessages(messageTypes, RemotingUrl);
                }
                catch (Exception e)
                {
                    _log.Error(@"Checking app msg registrations with the distributor failed!", e);
                    string reasoning = String.Format(@"{0}  Error recorded in server log.", e.Message);
                    result.OverallResponse.Value = false;
                    result.OverallResponse.Reason.AppendLine(reasoning);
                    foreach (ApplicationMessageRegistrationStatus status in result.Statii)
                    {
                        status.Status = false;
                        status.Status.Reason.Append(reasoning);
                    }
                }
            }
            return result;
        }

        public static string RemotingUrl { get { return _remotingUri; } }

        private static void stageMessage(string queue, Message msg)
        {
            string qpath = getQueuePath(queue);
            if (!Directory.Exists(qpath))
            {
                if (isAppSubQPath(qpath))
                {
                    createQueue(queue);
                    enqueue(queue, msg);
                }
                else
                {
                    DirectoryInfo orphanq = new DirectoryInfo(getOrphanPath(queue));
                    if (!orphanq.Exists)
                    {
                        string orphanroot = Path.Combine(_config.ResolvedRootPath, MessageController.OrphansPath);
                        if (!Directory.Exists(orphanroot))
                        {
                            StringBuilder badmsg = new StringBuilder();
                            badmsg.AppendFormat(@"Attempted to enqueue message of type [{0}] on queue [{2}] for process [{1}]; ", msg.Type.ToString(), ProcessIdentity.Name, queue);
                            badmsg.AppendFormat(@"failed because the orphans root path [{0}] is missing.", orphanroot);
                            _log.Error(badmsg.ToString());
                            throw new ConfigurationErrorsException(Resources.ERR_MESSAGING_FATAL_QUEUE_ERROR);
                        }
                        Directory.CreateDirectory(orphanq.FullName);
                        writeOrphanMessage(queue, msg);
                    }
                    else
                    {
                        writeOrphanMessage(queue, msg);
                    }
                }
            }
            else
            {
                enqueue(queue, msg);
            }
            if (_controller != null)
            {
                _controller.ServiceQueue(queue);
            }
        }

        public static string WellknownSystemQueue
        {
            get { return _config.WellknownSystemQueue; }
        }

        public static string WellKnownAppQueue
        {
            get { return _config.WellknownAppQueue; }
        }

        private static bool isAppSubQPath(string path)
        {
            return path.Contains(String.Format(@"{0}{1}{0}",Path.DirectorySeparatorChar,SubQueuePath));
        }

        public static string WellknownConfigQueue
        {
            get { return _config.WellknownConfigQueue; }
        }

        private static string getQueuePath(string queue)
        {
            return Path.Combine(Path.Combine(_config.ResolvedRootPath, queue), QueuedPath);
        }

        private static string getArchivePath(string queue)
        {
            return Path.Combine(Path.Combine(_config.ResolvedRootPath, queue), ArchivePath);
        }

        private static string getStatusPath(string queue)
        {
            return Path.Combine(Path.Combine(_config.ResolvedRootPath, queue), StatusPath);
        }

        private static string getErrorPath(string queue)
        {
            return Path.Combine(Path.Combine(_config.ResolvedRootPath, queue), ErroredPath);
        }

        private static string getOrphanPath(string missingQueue)
        {
            return Path.Combine(Path.Combine(_config.ResolvedRootPath, OrphansPath), missingQueue);
        }

        private static string getAppSubQPath(string queue)
        {
            return Path.Combine(queue, SubQueuePath);
        }

        private static FileInfo getMessageArchiveFile(string queue, Message message)
        {
            string filepath = Path.Combine(getArchivePath(queue), message.Id.ToString());
            if (_config.UseXml && !isAppSubQPath(filepath)) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static FileInfo getDeliveryInProgressFile(string queue, Message message, MessagingProtocols protocol)
        {
            string filepath = Path.Combine(getStatusPath(queue), string.Format(@"{0}.{1}.{2}", message.Id.ToString(), protocol, InProgressPart));
            if (_config.UseXml) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static FileInfo getMessageInProgressFile(string queue, Message message)
        {
            string filepath = Path.Combine(getQueuePath(queue), message.Id.ToString());
            if (_config.UseXml && !isAppSubQPath(filepath)) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            filepath = String.Format(@"{0}.{1}", filepath, InProgressPart);
            return new FileInfo(filepath);
        }

        private static FileInfo getMessageErrorFile(string queue, Message message)
        {
            string filepath = Path.Combine(getErrorPath(queue), message.Id.ToString());
            if (_config.UseXml && !isAppSubQPath(filepath)) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static FileInfo getMessageFile(string queue, Message message)
        {
            string filepath = Path.Combine(getQueuePath(queue), message.Id.ToString());
            if (_config.UseXml && !isAppSubQPath(filepath)) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static FileInfo getPendingStatusFile(string queue, Message message, MessagingProtocols protocol)
        {
            string filepath = Path.Combine(getStatusPath(queue), string.Format(@"{0}.{1}.{2}", message.Id.ToString(), protocol, PendingPart));
            if (_config.UseXml) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static FileInfo getErroredStatusFile(string queue, Message message, MessagingProtocols protocol)
        {
            string filepath = Path.Combine(getStatusPath(queue), string.Format(@"{0}.{1}.{2}", message.Id.ToString(), protocol, ErroredPart));
            if (_config.UseXml) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static FileInfo getDeliveredStatusFile(string queue, Message message, MessagingProtocols protocol)
        {
            string filepath = Path.Combine(getStatusPath(queue), string.Format(@"{0}.{1}.{2}", message.Id.ToString(), protocol, DeliveredPart));
            if (_config.UseXml) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            return new FileInfo(filepath);
        }

        private static void enqueue(string queue, Message message)
        {
            FileInfo file = getMessageFile(queue, message);

            writeMessage(file, message, isAppSubQPath(file.FullName));
        }

        internal static void createQueue(string qname)
        {
            string forwardpath = getQueuePath(qname);

            if (!Directory.Exists(forwardpath))
            {
                Directory.CreateDirectory(forwardpath);
            }
            forwardpath = getArchivePath(qname);
            if (!Directory.Exists(forwardpath))
            {
                Directory.CreateDirectory(forwardpath);
            }
            forwardpath = getErrorPath(qname);
            if (!Directory.Exists(forwardpath))
            {
                Directory.CreateDirectory(forwardpath);
            }
            forwardpath = getStatusPath(qname);
            if (!Directory.Exists(forwardpath))
            {
                Directory.CreateDirectory(forwardpath);
            }

            forwardpath = Path.Combine(_config.ResolvedRootPath, getAppSubQPath(qname));
            if (!Directory.Exists(forwardpath))
            {
                Directory.CreateDirectory(forwardpath);
            }
        }

        internal static void destroyQueue(string qname)
        {
            string forwardpath = Path.Combine(_config.ResolvedRootPath, qname);
            Directory.Delete(forwardpath, true);
        }

        internal static bool queueExists(string qname)
        {
            return Directory.Exists(Path.Combine(_config.ResolvedRootPath, qname)) &&
                _config.Queues[qname] != null;
        }

        internal static WhyBool addQueueToConfig(QueueConfigElement q)
        {
            if (q == null) throw new ArgumentNullException(@"q");
            WhyBool success = false;

            System.Configuration.Configuration config = MessageControllerConfigSection.GetConfiguration();
            MessageControllerConfigSection controllersection = getMessagingConfigSection(config);

            if (controllersection != null)
            {
                if (controllersection.Queues[q.Name] == null)
                {
                    controllersection.Queues[q.Name] = q;
                    config.Save(ConfigurationSaveMode.Minimal);
                    _config = controllersection;
                }
                success = true;
            }
            else
            {
                success.Reason.Append("Unable to find a messaging configuration section.");
            }

            return success;
        }

        internal static void checkMessageTypes(QueueConfigElement q)
        {
            foreach (MessageConfigElement msgconfig in q.MessageConfigs)
            {
                if (msgconfig.MessageTypeValue == MessageType.Undefined)
                {
                    _log.WarnFormat("Configuration error: The queue [{0}] has a <message> element with an undefined message type: [{1}].\r\nCheck to be sure the code base is up to date and there are no typographical errors in the messageType attribute.", q.Name, msgconfig.MessageType);
                }
            }
        }

        internal static void checkForOrphans(string qname)
        {
            string newQPath = getQueuePath(qname);
            if (Directory.Exists(newQPath))
            {
                string orphandir = getOrphanPath(qname);
                if (Directory.Exists(orphandir))
                {
                    if (_log.IsDebugEnabled) _log.DebugFormat("Found orphans directory for active queue: {0}", qname);

                    string[] orphans = Directory.GetFiles(orphandir);
                    foreach (string orphanmsg in orphans)
                    {
                        File.Move(orphanmsg, Path.Combine(newQPath, Path.GetFileName(orphanmsg)));
                    }
                    DirectoryInfo orphanapp = new DirectoryInfo(Path.Combine(orphandir, MessageController.SubQueuePath));
                    if (orphanapp.Exists)
                    {
                        DirectoryInfo[] appqs = orphanapp.GetDirectories();
                        foreach (DirectoryInfo q in appqs)
                        {
                            FileInfo[] orphanmsgs = q.GetFiles();
                            foreach (FileInfo orphanmsg in orphanmsgs)
                            {
                                string newMsgPath = getQueuePath(Path.Combine(getAppSubQPath(qname), q.Name));
                                if (Directory.Exists(newMsgPath))
                                {
                                    newMsgPath = Path.Combine(newMsgPath, orphanmsg.Name);
                                    if (!File.Exists(newMsgPath))
                                        orphanmsg.MoveTo(newMsgPath);
                                }
                            }
                        }
                    }
                    if (Directory.GetFiles(orphandir, "*", SearchOption.AllDirectories).Length == 0)
                    {
                        Directory.Delete(orphandir, true);
                        if (_log.IsDebugEnabled) _log.DebugFormat("Moved [{0}] orphans into queue [{1}] and removed the orphans path [{2}].", orphans.Length.ToString(), qname, orphandir);
                    }
                }
            }
        }

        internal static WhyBool removeQueueFromConfig(string qname)
        {
            WhyBool removed = false;
            QueueConfigElement qconfig = _config.Queues[qname];

            if (qconfig != null)
            {
                System.Configuration.Configuration config = MessageControllerConfigSection.GetConfiguration();
                MessageControllerConfigSection controllersection = getMessagingConfigSection(config);

                if (controllersection != null)
                {
                    controllersection.Queues[qconfig.Name] = null;
                    config.Save(ConfigurationSaveMode.Minimal);
                    _config = controllersection;
                    removed = true;
                }
                else
                {
                    removed.Reason.Append("Unable to find a messaging configuration section.");
                }
            }
            else
            {
                removed.Reason.AppendFormat("Unable to find queue named [{0}] in the running configuration.", qname);
            }
            return removed;
        }

        private static MessageControllerConfigSection getMessagingConfigSection(System.Configuration.Configuration config)
        {
            Type mctype = _config.GetType();
            MessageControllerConfigSection mc = null;
            foreach (ConfigurationSection section in config.Sections)
            {
                Type t = Type.GetType(section.SectionInformation.Type);
                if (t == mctype)
                {
                    mc = section as MessageControllerConfigSection;
                    break;
                }
            }
            return mc;
        }

        private static void writeOrphanMessage(string queue, Message message)
        {
            string filepath = Path.Combine(getOrphanPath(queue), message.Id.ToString());
            if (_config.UseXml) filepath = String.Format(@"{0}.{1}", filepath, XmlExt);
            FileInfo file = new FileInfo(filepath);

            writeMessage(file, message);
        }

        private static void initializeFromConfiguration()
        {
            if (_initializing || _initialized) return;

            lock (_lock)
            {
                if (_initializing || _initialized) return;

                _initializing = true;

                _config = MessageControllerConfigSection.GetSection();

                if (_config == null)
                {
                    _log.Error(Resources.ERR_MESSAGING_CONFIG_NOT_FOUND);
                    return;
                }

                bool? foundHandlerType = null;
                bool? foundDistributorType = null;
                bool? foundExistingDistributorType = null;
                if (_config.Enabled)
                {
                    string rootpath = _config.ResolvedRootPath;

                    string orphans = Path.Combine(rootpath, OrphansPath);

                    string wellknownSysQPath = string.Empty;
                    string wellknownAppQPath = string.Empty;
                    string configqpath = Path.Combine(rootpath, ConfigMsgPath);

                    if (!Directory.Exists(rootpath))
                    {
                        Directory.CreateDirectory(rootpath);
                    }
                    if (!Directory.Exists(orphans))
                    {
                        Directory.CreateDirectory(orphans);
                    }
                    if (!Directory.Exists(configqpath))
                    {
                        createQueue(ConfigMsgPath);
                        checkForOrphans(_config.WellknownConfigQueue);
                    }

                    foreach (QueueConfigElement q in _config.Queues)
                    {
                        createQueue(q.Name);

                        checkForOrphans(q.Name);
                        checkMessageTypes(q);
                        q.IsApplicationQueue = IsApplicationQueue(q);
                    }

                    foreach (ProtocolConfigElement protocol in _config.Protocols)
                    {
                        Type handlerType = Type.GetType(protocol.MessageHandlerType);
                        if (handlerType == null)
                        {
                            throw new ConfigurationErrorsException(String.Format(Resources.ERR_MESSAGING_HANDLER_TYPE_NOT_FOUND, protocol.MessageHandlerType));
                        }
                        IMessageHandler handler = Activator.CreateInstance(handlerType) as IMessageHandler;
                        if (handler == null) throw new ConfigurationErrorsException(String.Format(Resources.ERR_MESSAGING_INVALID_HANDLER_TYPE, protocol.MessageHandlerType));
                        if (handler.SupportedProtocol != protocol.Protocol) throw new ConfigurationErrorsException(String.Format(Resources.ERR_MESSAGING_PROTOCOL_MISMATCH, protocol.MessageHandlerType, protocol.Protocol));
                        if (handler.SupportedProtocol == MessagingProtocols.Application)
                        {
                            if (handler != null)
                            {
                                if (handler is IApplicationMessageSink)
                                {
                                    _appMsgSink = handler as IMessageHandler;
                                    foundHandlerType = true;
                                }
                                else if (handler is IApplicationMessageDistributor)
                                {
                                    _appMsgDistributor = handler as IApplicationMessageDistributor;
                                    foundExistingDistributorType = true;
                                }
                                else
                                {
                                    _log.WarnFormat(@"The configured message handler [{0}] indicates it supports Application protocol, but it doesn't support an interface related to application messages.", handler.GetType().FullName);
                                    foundHandlerType = false;
                                }
                            }
                            else
                            {
                                _log.WarnFormat(@"The configured message handler [{0}] indicates it supports Application protocol, but it doesn't support IMessageHandler.", handler.GetType().FullName);
                                foundHandlerType = false;
                            }
                        }
                    }

                    if (foundHandlerType == false || foundDistributorType == false || foundExistingDistributorType == false)
                    {
                        _log.Warn("Configuration error: some handler designates that it supports the Application protocol, but it does not support the appropriate interfaces.");
                    }

                    if (_appMsgSink != null && _controller == null)
                    {
                        _controller = new MessageController();
                    }

                    string processOwnedInstanceUri = ConfigurationManager.AppSettings[MessageControllerUrlSettingName];
                    if (Utilities.IsNullOrEmpty(processOwnedInstanceUri) || Utilities.IsNullOrEmpty(processOwnedInstanceUri.Trim()))
                    {
                        if (_controller == null) _controller = new MessageController();
                        _centralController = _controller;
                    }
                    else
                    {
                        _centralController = Activator.GetObject(
                            typeof(MessageController),
                            processOwnedInstanceUri) as MessageController;
                    }
                    if (_controller != null)
                    {
                        if (_appMsgDistributor != null) (_appMsgDistributor as MessageHandler).Controller = _controller;
                        if (_appMsgSink != null) (_appMsgSink as MessageHandler).Controller = _controller;
                    }

                    // expose the local controller over remoting and remember its url.
                    if (_controller != null)
                    {
                        Remoting.Helpers.InitializeRemotingSpecificObject(_controller);
                        string[] urls = Remoting.Helpers.GetRemotingUrls(_controller);
                        if (urls.Length > 0) _remotingUri = urls[0];
                    }

                    if (_config.AddressResolvers.Default != null)
                    {
                        Type resolverType = Type.GetType(_config.AddressResolvers.Default.AddressResolverType);
                        if (resolverType != null) _defaultResolver = Activator.CreateInstance(resolverType) as IAddressResolver;
                    }
                    _initializing = false;
                    _initialized = true;
                }
                else
                {
                    if (_log.IsInfoEnabled) _log.InfoFormat("Active MessageControllerConfigSection [{0}] has disabled all messaging.", _config.SectionInformation.Name);
                }
            }
        }

        internal void SignalClientRegistrationsChanged()
        {
            OnClientRegistrationsChanged();
        }
        public static bool IsApplicationQueue(QueueConfigElement queue)
        {
            bool isAppQ = false;
            foreach (MessageConfigElement msgConfig in queue.MessageConfigs)
            {
                foreach (ProtocolRefConfigElement handler in msgConfig.ProtocolRefs)
                {
                    if (MessageController.IsApplicationProtocolHandler(handler.Protocol))
                    {
                        isAppQ = true;
                        break;
                    }
                }
            }
            return isAppQ;
        }

        public static bool IsApplicationProtocolHandler(string protocolRef)
        {
            foreach (ProtocolConfigElement handler in _config.Protocols)
            {
                if (handler.Name == protocolRef && handler.Protocol == MessagingProtocols.Application) return true;
            }
            return false;
        }

        #endregion
    }
}

#endregion
