/*
 * Keeps a map from exact ApplicationMessage subtypes to the URLs of remote MessageController
 * endpoints, and delivers each message by calling the remote controller at each URL through .NET
 * Remoting. Register and Unregister edit the map under a shared static lock and signal the local
 * controller when it changes. OnDeliver copies the matching URLs under that lock and starts one
 * asynchronous delegate call of sendMsg per URL. Each call ends in sendMsgCallback, which records
 * a failed send on the message, adds the URL to its failed recipients and enqueues the message
 * again, so a later OnDeliver retries only those URLs. Shutdown sends a DistributorShutdownMessage
 * to every distinct registered URL through the same path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using RalmeNex.Messaging.Messages;
using RalmeNex.Logic;

namespace RalmeNex.Messaging.Handlers
{
    public class ApplicationMessageDistributor : MessageHandler, IApplicationMessageDistributor
    {
        /// <summary>
        /// Has the same shape as sendMsg, so a send can start with BeginInvoke and be finished with
        /// EndInvoke in sendMsgCallback.
        /// </summary>
        private delegate WhyBool SendApplicationMessageHandler(ApplicationMessage msg, string remoteUrl);

        /// <summary>
        /// Static, so one lock is shared by all distributor instances even though each instance has
        /// its own map. It is taken around reads and edits of the map and its URL lists.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Keys are exact message types. A list holds no duplicate URLs, because Register checks
        /// Contains before adding, and Unregister leaves an empty list in place.
        /// </summary>
        private Dictionary<Type, List<string>> _distributionList = new Dictionary<Type,List<string>>();
        /// <summary>
        /// Every key must be assignable to this type. Register and Unregister throw otherwise,
        /// while GetRegistrations(Type) returns an empty list.
        /// </summary>
        private static readonly Type AllTypes = typeof(ApplicationMessage);

        /// <summary>
        /// Passed as the async state, so the callback can get back the message, the target URL and
        /// the delegate whose EndInvoke must pair with the BeginInvoke.
        /// </summary>
        class SendingHandle
        {
            private ApplicationMessage _msg; 
            private string _remoteurl; 
            private SendApplicationMessageHandler _handler;

            public SendingHandle(ApplicationMessage msg, string recipient, SendApplicationMessageHandler handler)
            {
                _msg = msg; 
                _remoteurl = recipient; 
                _handler = handler; 
            }

            public ApplicationMessage Message { get { return _msg; } }
            public string RemoteUrl { get { return _remoteurl; } }
            public SendApplicationMessageHandler Function { get { return _handler; } }
        }

        public ApplicationMessageDistributor()
        {
        }

        #region Protocol Implementation
        public override MessagingProtocols SupportedProtocol
        {
            get { return MessagingProtocols.Application; }
        }

        /// <summary>
        /// The returned status reports only a missing registration or a send that could not be
        /// started. The real outcome of each remote call arrives later in sendMsgCallback. Any
        /// message that is not an ApplicationMessage throws.
        /// </summary>
        protected override DeliveryStatus OnDeliver(Message message, MessagingAddress sender, IEnumerable<MessagingAddress> recipients)
        {
            ApplicationMessage appmsg = message as ApplicationMessage;
            if (appmsg == null) throw new ArgumentException("Bad message type, shouldn't happen."); 
            // Starts as delivered and becomes false only in the two failure branches below.
            DeliveryStatus dstatus = new DeliveryStatus(SupportedProtocol, new WhyBool(true)); 
            
            //be sure there is a registration for the message
            Type msgType = appmsg.GetType();
            // The lookup uses the exact runtime type, so a registration for a base type does not
            // receive subclasses. A type whose URLs were all unregistered keeps an empty entry and
            // reports delivered without sending anything. A message queued after failed sends goes
            // only to its failed recipients that are still registered, and forgets them until they
            // fail again.
            List<string> remoteUrls = null;
            lock (SyncLock)
            {
                // Example: the list is [A, B, C]. With no failed recipients, all three are chosen.
                // With FailedRecipients {B}, only [B] is chosen. FindAll returns a new list, so
                // the loop below runs outside the lock without being affected by concurrent
                // Register or Unregister.
                if (_distributionList.ContainsKey(msgType)) remoteUrls = _distributionList[msgType].FindAll(url => appmsg.FailedRecipients.Count == 0 || appmsg.FailedRecipients.Contains(url));
            }
            if (remoteUrls != null)
            {
                // Cleared before this round's sends start, so the URLs that callbacks add are only
                // the ones failing now. The next retry then targets just those.
                appmsg.FailedRecipients.Clear();
                foreach (string url in remoteUrls)
                {
                    try
                    {
                        // A new handle is made for each URL, but all of them share the same
                        // message object. This is why sendMsgCallback locks on the message.
                        SendingHandle state = new SendingHandle(appmsg, url, sendMsg); 
                        state.Function.BeginInvoke(appmsg, url, sendMsgCallback, state);
                    }
                    catch (Exception ex)
                    {
                        // A send that cannot be started is recorded in FailedRecipients, but it is
                        // not re-enqueued here. The caller sees it through the false status
                        // instead.
                        appmsg.FailedRecipients.Add(url);
                        dstatus.Delivered.Value = false;
                        dstatus.Delivered.Reason.AppendLine(ex.ToString());
                    }
                }
            }
            else
            {
                // Reached only when the type was never registered at all.
                dstatus.Delivered.Value = false;
                dstatus.Delivered.Reason.AppendFormat("Unhandled Application message type: [{0}]", msgType.FullName);
            }
            return dstatus; 
        }
        #endregion Protocol Implementation

        /// <summary>
        /// Does not wait for the shutdown sends to finish and does not clear the registrations. A
        /// failed shutdown send goes through sendMsgCallback and is enqueued for retry like any
        /// other message.
        /// </summary>
        public void Shutdown()
        {
            //send all remote message controllers a shutdown notification for graceful termination
            List<string> remoteUrls = new List<string>(); 
            // The lock covers only the following foreach, so the remote sends below happen after
            // it is released.
            lock (SyncLock)
            foreach (Type msgType in _distributionList.Keys)
            {
                foreach (string url in _distributionList[msgType])
                {
                    // A URL registered for two message types is collected, and so notified, only
                    // once.
                    if (!remoteUrls.Contains(url)) remoteUrls.Add(url);
                }
            }

            if (Log.IsDebugEnabled) Log.DebugFormat("Found [{0}] distinct clients in [{1}] message registrations to notify of shutdown.", remoteUrls.Count, _distributionList.Count);

            foreach (string url in remoteUrls)
            {
                if (Log.IsDebugEnabled) Log.DebugFormat("Notifying [{0}] of shutdown.", url);  
                notifyOfShutdown(url);
            }
        }

        /// <summary>
        /// Registers interest in a particular type of ApplicationMessage.
        /// </summary>
        public WhyBool Register(Type messageType, string remoteUrl)
        {
            // Always returns true. A pair that is already registered is only logged, while a new
            // type or a new URL also signals the controller.
            WhyBool result = new WhyBool(true);
            if (!AllTypes.IsAssignableFrom(messageType)) throw new ArgumentException("Must subclass ApplicationMessage", "type");

            List<string> urls = null;
            lock (SyncLock)
            {
                if (_distributionList.ContainsKey(messageType))
                {
                    //already registered interest in this message type
                    urls = _distributionList[messageType];
                }
                if (urls == null)
                {
                    //wasn't registered yet, do so
                    urls = new List<string>();
                    _distributionList.Add(messageType, urls);
                    urls.Add(remoteUrl);
                    // The controller is signalled while SyncLock is still held.
                    Controller.SignalClientRegistrationsChanged(); 
                }
                else
                {
                    //already registered interest or type, but maybe at a different url?
                    if (!urls.Contains(remoteUrl))
                    {
                        urls.Add(remoteUrl);
                        Controller.SignalClientRegistrationsChanged(); 
                    }
                    else
                    {
                        Log.DebugFormat("The registration for message type [{0}] and callback URL [{1}] already exists.", messageType.FullName, remoteUrl);
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Unregisters interest in a type of ApplicationMessage.
        /// </summary>
        public WhyBool Unregister(Type messageType, string remoteUrl)
        {
            // Returns false with a reason only for a type that was never registered. An unknown
            // URL for a known type is logged and still returns true.
            WhyBool result = new WhyBool(true);
            if (!AllTypes.IsAssignableFrom(messageType)) throw new ArgumentException("Must subclass ApplicationMessage", "type");

            List<string> urls = null;
            lock (SyncLock)
            {
                if (_distributionList.ContainsKey(messageType))
                {
                    urls = _distributionList[messageType];
                }
                if (urls == null)
                {
                    result.Value = false;
                    result.Reason.AppendFormat("No registration for message type: [{0}]", messageType.FullName);
                }
                else
                {
                    if (urls.Contains(remoteUrl))
                    {
                        urls.Remove(remoteUrl);
                        Controller.SignalClientRegistrationsChanged(); 
                    }
                    else
                    {
                        Log.DebugFormat("The registration for message type [{0}] and callback URL [{1}] does not exist.", messageType.FullName, remoteUrl);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds new lists under the lock, so callers can change the result without touching the
        /// live map or racing with Register and Unregister.
        /// </summary>
        public Dictionary<Type, List<string>> GetRegistrations()
        {
            Dictionary<Type, List<string>> registrations = new Dictionary<Type, List<string>>(); 

            lock (SyncLock)
            foreach (Type t in _distributionList.Keys)
            {
                List<string> lststr = new List<string>(); 
                foreach (string remote in _distributionList[t])
                {
                    lststr.Add(remote); 
                }
                registrations.Add(t, lststr);
            }
            
            return registrations; 
        }

        /// <summary>
        /// Returns an empty list instead of throwing for a type outside ApplicationMessage or one
        /// with no registration.
        /// </summary>
        public List<string> GetRegistrations(Type t)
        {
            List<string> registrations = new List<string>();
            if (AllTypes.IsAssignableFrom(t))
            {
                lock (SyncLock)
                if (_distributionList.ContainsKey(t))
                {
                    foreach (string remote in _distributionList[t])
                    {
                        registrations.Add(remote);
                    }
                }
            }
            return registrations; 
        }

        #region internal methods
        /// <summary>
        /// A failure to start the send is only logged here. Failures of the remote call itself are
        /// handled in sendMsgCallback.
        /// </summary>
        private void notifyOfShutdown(string remoteUrl)
        {
            try
            {
                DistributorShutdownMessage msg = new DistributorShutdownMessage();
                SendingHandle state = new SendingHandle(msg, remoteUrl, sendMsg);
                state.Function.BeginInvoke(msg, remoteUrl, sendMsgCallback, state);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Failed to notify [{0}] of distributor shutdown: [{1}]", remoteUrl, ex);
            }
        }

        /// <summary>
        /// Runs on the async delegate thread. Exceptions from the remote SendMessage call are
        /// turned into a false result that carries the exception text, so EndInvoke returns them as
        /// a value.
        /// </summary>
        private WhyBool sendMsg(ApplicationMessage msg, string remoteUrl)
        {
            WhyBool result = new WhyBool(true);

            MessageController controller = Activator.GetObject(typeof(MessageController), remoteUrl) as MessageController;
            if (controller == null)
            {
                result.Value = false;
                result.Reason.AppendFormat("Unable to active remote MessageController at URL: [{0}]", remoteUrl);
            }
            else
            {
                try
                {
                    controller.SendMessage(msg);
                }
                catch (Exception ex)
                {
                    result.Value = false;
                    result.Reason.AppendLine(ex.ToString());
                }
            }

            return result; 
        }
        
        /// <summary>
        /// EndInvoke returns sendMsg's result for this URL. An exception thrown in the try block,
        /// such as one from EndInvoke, leads to the same recording and re-enqueue in the catch. If
        /// that also throws, both exceptions are logged.
        /// </summary>
        private void sendMsgCallback(IAsyncResult result)
        {
            SendingHandle state = null;
            WhyBool success = true;
            try
            {
                state = result.AsyncState as SendingHandle;

                //get the status back from the thread, will block if thread still in progress
                success = state.Function.EndInvoke(result);
                
                // Callbacks for the same message can run at once on different threads. Locking the
                // message keeps the history and failed-recipient edits and the enqueue of one
                // callback from interleaving with another's.
                if (!success)
                {
                    if (Log.IsWarnEnabled)
                    {                       
                        Log.WarnFormat("Unable to deliver message: {0}.", success);
                    }
                    
                    //save off failure and re-deliver; the sends to other URLs may fail at the same time
                    lock (state.Message)
                    {
                        state.Message.DeliveryHistory.Add(new DeliveryStatus(SupportedProtocol, success));
                        state.Message.FailedRecipients.Add(state.RemoteUrl);
                        Controller.EnqueueMessage(state.Message); 
                    }
                }
            }
            catch (Exception ex)
            {
                if (state != null)
                {
                    lock (state.Message)
                    try
                    {
                        state.Message.DeliveryHistory.Add(new DeliveryStatus(SupportedProtocol, success));
                        state.Message.FailedRecipients.Add(state.RemoteUrl);
                        Controller.EnqueueMessage(state.Message); 
                    }
                    catch (Exception ex2)
                    {
                        Log.ErrorFormat("Delivery of message failed: {0}, and enqueuing for retry failed: {1}.\n\n{2}\n\n{3}", ex.Message, ex2.Message, ex, ex2);
                    }
                }
            }
        }
        
        #endregion internal methods
    }
}
