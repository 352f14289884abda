using System;
using RalmeNex.GlobalResources;

using System.Collections.Generic;

namespace RalmeNex.Messaging.Handlers
{
    /// <summary>
    /// Base message handler implementation to manage the operation of a protocol-specific source or sink.
    /// </summary>
    /// <remarks><para>Messages are always sent to a destination-oriented sink, and always sent from a source-
    /// oriented message handler.</para>
    /// 
    /// <para>It isn't possible to specify a protocol, port or handler type for a message handler, the source
    /// and sinks carry this responsibility.  These properties can be overridden, however, if a particular
    /// implementation of a sink or source requires.</para>
    /// </remarks>
    public abstract class MessageHandler : IMessageHandler
    {
        #region Type fields
        /// <summary>
        /// Static and filled lazily from the first caller's type, so every handler subclass shares
        /// whichever logger was created first.
        /// </summary>
        private static log4net.ILog _log;
        #endregion

        #region Instance Members
        private MessageController _controller = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        protected MessageHandler()
        {
        }
        #endregion

        #region IMessageSink Members
        /// <summary>
        /// Indicates the <see cref="MessagingProtocols">protocol</see> supported by the <see cref="MessageHandler"/>.
        /// </summary>
        public abstract MessagingProtocols SupportedProtocol { get; }

        /// <summary>
        /// The <see cref="MessageController"/> associated with the handler.
        /// </summary>
        public MessageController Controller
        {
            get
            {
                return _controller;
            }
            set
            {
                _controller = value;
            }
        }
        #endregion

        #region IMessageHandler Members
        /// <summary>
        /// Instructs the <see cref="MessageHandler"/> to deliver the given message to the recipient
        /// addresses indicated by <paramref name="recipients"/> the according to the protocol supported by
        /// <see cref="SupportedProtocol"/>.
        /// </summary>
        /// <param name="message">A <see cref="Message"/> for delivery.</param>
        /// <param name="sender">A <see cref="MessagingAddress"/> from which the message was sent.</param>
        /// <param name="recipients">An array of <see cref="MessagingAddress">recipients</see> to receive the message
        /// wrapped by <paramref name="message"/>.  Parameter cannot be null.</param>
        public DeliveryStatus Deliver(Message message, MessagingAddress sender, IEnumerable<MessagingAddress> recipients)
        {
            Log.Debug(Logging.LOG_METHOD_START);
            DeliveryStatus result = null;
            try
            {
                // Exceptions thrown by a subclass are turned into an undelivered status, so
                // Deliver returns a status whenever OnDeliver throws.
                result = OnDeliver(message, sender, recipients);
            }
            catch (Exception ex)
            {
                result = new DeliveryStatus(SupportedProtocol);
                result.Delivered.Value = false;
                result.Delivered.Reason.Append(ex.ToString());
                result.Delivered.Reason.AppendLine(string.Format("(Trapped an unhandled exception from {0}.OnDeliver. Handlers " +
                    "should always catch and return an appropriate DeliveryStatus.)", this.GetType().Name));
            }
            Log.Debug(Logging.LOG_METHOD_STOP);
            return result;
        }
        #endregion

        #region Abstractions
        /// <summary>
        /// Performs the heavy lifting for <see cref="Deliver"/>, implementers can throw exceptions without worrying
        /// about protecting the parent object from a failing subclass.
        /// </summary>
        protected abstract DeliveryStatus OnDeliver(Message message, MessagingAddress sender, IEnumerable<MessagingAddress> recipients);
        #endregion

        #region Protected Members
        /// <summary>
        /// Accesses the logging subsystem for the <see cref="MessageHandler"/>.
        /// </summary>
        protected log4net.ILog Log
        {
            get 
            {
                 if (_log == null) _log = log4net.LogManager.GetLogger(GetType());
                 return _log;
            }
        }
        #endregion
    }
}
