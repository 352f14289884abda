/*
 * Contract for a single-protocol delivery component, bound to a MessageController, that delivers a
 * Message from a sender to recipients and returns a DeliveryStatus.
 */
using System.Collections.Generic;

using RalmeNex.Messaging;
using RalmeNex.Messaging.Messages;

namespace RalmeNex.Messaging
{
    public interface IMessageHandler
    {
        MessagingProtocols SupportedProtocol { get; }
        MessageController Controller { get; set; }
        DeliveryStatus Deliver(Message message, MessagingAddress sender, IEnumerable<MessagingAddress> recipients);

    }
}
