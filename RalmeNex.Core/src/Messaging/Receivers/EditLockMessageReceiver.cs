/*
 * On construction, subscribes to EditLockMessage through the process-wide MessageController's
 * application handler. It turns lock messages from other user, application or host combinations
 * into LockAcquired or LockReleased events, and it ignores messages whose lock matches this
 * process's identity. Dispose, or the finalizer, unregisters the subscription. The identity values
 * are static, so setting them on one instance changes the filtering for every instance.
 */
using System;
using RalmeNex.Messaging.Messages;

namespace RalmeNex.Messaging.Receivers
{
    public class EditLockMessageReceiver : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event EditLockHandler LockReleased = new EditLockHandler((a, b) => { });
        public event EditLockHandler LockAcquired = new EditLockHandler((a, b) => { });

        /// <summary>
        /// Defaults to the current process's user, host and executable name.
        /// </summary>
        private static string _userName = Environment.UserName;
        private static string _requestHost = ProcessIdentity.Hostname;
        private static string _application = ProcessIdentity.ExecutableName;

        public event EventHandler<EventArgs> ResyncLocks = new EventHandler<EventArgs>((a, b) => { });

        public EditLockMessageReceiver()
        {
            // If no application handler exists at construction, nothing is registered and no
            // events are ever raised by this instance.
            if (MessageController.Instance.ApplicationMessageHandler != null)
                MessageController.Instance.ApplicationMessageHandler.Register<EditLockMessage>(ApplicationMessageHandler_EditLockMsg);
        }

        ~EditLockMessageReceiver()
        {
            Dispose(false);
        }

        /// <summary>
        /// All three fields are compared ignoring case. A lock held by the same user and
        /// application on another host still counts as foreign and raises an event. Messages of
        /// another type, or with a null EditLock, are dropped.
        /// </summary>
        private void ApplicationMessageHandler_EditLockMsg(ApplicationMessage msg)
        {
            EditLockMessage elm = msg as EditLockMessage;

            if (elm != null)
            {
                if (elm.EditLock != null)
                {
                    if (elm.EditLock.UserName.Equals(_userName, StringComparison.InvariantCultureIgnoreCase) &&
                     elm.EditLock.Application.Equals(_application, StringComparison.InvariantCultureIgnoreCase) &&
                     elm.EditLock.RequestHost.Equals(_requestHost, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //message was for this instance
                    }
                    else
                    {
                        //message was not for this instance
                        if (elm.Locked)
                        {
                            //acquired a lock message
                            LockAcquired(this, new EditLockEventArgs(elm.EditLock));
                        }
                        else
                        {
                            //release a lock message
                            LockReleased(this, new EditLockEventArgs(elm.EditLock));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The setter writes a static field, so it affects the filtering of all receivers in the
        /// process.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string RequestHost
        {
            get { return _requestHost; }
            set { _requestHost = value; }
        }

        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }
        #region IDisposable Members

        /// <summary>
        /// Stops receiving edit lock messages.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters both on explicit disposal and from the finalizer. The disposed flag makes
        /// sure the Unregister call runs at most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (MessageController.Instance.ApplicationMessageHandler != null)
                    MessageController.Instance.ApplicationMessageHandler.Unregister<EditLockMessage>(ApplicationMessageHandler_EditLockMsg);
            }
            disposed = true;
        }
        #endregion
    }
}
