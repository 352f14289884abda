using System;
using RalmeNex.Diagnostics;
using RalmeNex.Messaging.Messages;
using System.Net.Mail;

using System.Collections.Generic;

namespace RalmeNex.Messaging.Handlers
{
    /// <summary>
    /// Message handler implementation to manage the operation of a SMTP source or sink.
    /// </summary>
    public class SmtpMessageHandler : MessageHandler
    {
        /// <summary>
        /// Gets the <see cref="MessagingProtocols"/> supported by this handler.
        /// </summary>
        public override MessagingProtocols SupportedProtocol
        {
            get { return MessagingProtocols.SMTP; }
        }

        /// <summary>
        /// Delivers message content to the indicated recipients.
        /// </summary>
        protected override DeliveryStatus OnDeliver(Message message, 
            MessagingAddress sender, IEnumerable<MessagingAddress> recipients)
        {
            DeliveryStatus result = new DeliveryStatus(MessagingProtocols.SMTP);
            try
            {
                using (Diagnostics.Timing.TimingScope timing = Diagnostics.Timing.TimingScope.Create("SmtpMessageHandler.Deliver"))
                {
                    Utilities.SendEmail(message, sender, recipients);
                    timing.SetMark("Message sent");
                }
                // if it made it this far, we were successful...no exceptions and no false conditions
                // so far in the method.  Anything else would be redundant since we are still living.
                result.Delivered.Value = true;
            }
            catch (Exception ex)
            {
                result.Delivered.Value = false;
                result.Delivered.Reason.Append(ex.ToString());
            }
            return result;
        }
    }
}
