using System;
using System.Net.Mail;
using RalmeNex.Logic;
using RalmeNex.Messaging.Messages;

using System.Collections.Generic;

namespace RalmeNex.Messaging.Handlers
{
    /// <summary>
    /// A source for all messages of the type <see cref="ApplicationMessage"/>, which will communicate
    /// the message to other AppDomains using the .NET Remoting subsystem.
    /// </summary>
    public class ApplicationMessageSource : MessageHandler, IApplicationMessageSource
    {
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
            ApplicationMessage msg = message as ApplicationMessage;

            // Only ApplicationMessage instances can be distributed. Anything else throws, and
            // Deliver turns that into a failed status.
            if (msg == null) throw new ArgumentException("Bad message type, shouldn't happen.");
            
            /*
             * It isn't really clear what message delivery means to a remoting event, so we'll just ignore
             * the recipients and invoke the event if we have it.  Appending recipients here could be a 
             * terrible bug.
             */
            DeliveryStatus status = new DeliveryStatus(SupportedProtocol);
            // Any failure to distribute is returned as an undelivered status rather than thrown.
            try
            {
                MessageController.Distribute(msg);
            }
            catch (Exception ex)
            {
                status.Delivered.Value = false;
                status.Delivered.Reason.AppendLine(ex.Message);
            }
            return status;
        }
    }
}
