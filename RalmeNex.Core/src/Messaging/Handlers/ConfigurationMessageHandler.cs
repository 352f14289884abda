/*
 * Applies queue configuration changes carried by a message. It reads the message's "Operation"
 * property, and for AddQueue or RemoveQueue it updates the configuration through MessageController
 * and then creates or destroys the matching queue. Every outcome, including thrown exceptions, is
 * reported through the returned DeliveryStatus rather than raised to the caller.
 */
using System;
using RalmeNex.Messaging;
using RalmeNex.Messaging.Messages;
using RalmeNex.Configuration;
using System.Collections.Generic;
using RalmeNex.Logic;

namespace RalmeNex.Messaging.Handlers
{
    /// <summary>
    /// Handles configuration-based messages for the <see cref="MessageController"/>.
    /// </summary>
    public class ConfigurationMessageHandler : MessageHandler
    {
        /// <summary>
        /// Basic constructor.
        /// </summary>
        public ConfigurationMessageHandler()
        {
        }

        /// <summary>
        /// Gets the <see cref="MessagingProtocols"/> supported by this handler.
        /// </summary>
        public override MessagingProtocols SupportedProtocol
        {
            get { return MessagingProtocols.InternalConfig; }
        }

        /// <summary>
        /// Delivers message content to the indicated recipients.
        /// </summary>
        protected override DeliveryStatus OnDeliver(Message message, 
            MessagingAddress sender, IEnumerable<MessagingAddress> recipients)
        {
            /*
             * Register Queue
             * Deregister Queue
             */
            DeliveryStatus status = new DeliveryStatus(SupportedProtocol);
            // Delivery starts as successful. Each failing branch clears it, while the
            // queue-already-exists and queue-missing branches only add a reason and leave it true.
            status.Delivered.Value = true;
            try
            {
                // The operation may arrive as any object. A missing property fails delivery
                // without any further checks.
                object opStr = message.GetProperty("Operation");
                if (opStr == null)
                {
                    status.Delivered.Value = false;
                    status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_MISSINGOP);
                }
                else
                {
                    // Enum.IsDefined accepts a member name string, an underlying numeric value or
                    // the enum value itself. A value of any other type makes it throw, which the
                    // catch below turns into a failed status.
                    if (Enum.IsDefined(typeof(MessagingConfigurationOperations), opStr))
                    {
                        // Parsing the ToString form works both for a name such as "AddQueue" and
                        // for a numeric value, since Enum.Parse accepts either.
                        switch ((MessagingConfigurationOperations)Enum.Parse(typeof(MessagingConfigurationOperations), opStr.ToString()))
                        {
                            case MessagingConfigurationOperations.AddQueue:
                                QueueConfigElement qConfig = AddQueueConfigMessage.GetQueueConfig(message);
                                if (qConfig == null)
                                {
                                    status.Delivered.Value = false;
                                    status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_BADTARGET);
                                }
                                else
                                {
                                    // An existing queue with the same name is not an error.
                                    // Nothing is changed, and the status stays delivered with an
                                    // explanatory reason.
                                    if (MessageController.queueExists(qConfig.Name))
                                    {
                                        status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_QEXISTS);
                                    }
                                    else
                                    {
                                        WhyBool configured = MessageController.addQueueToConfig(qConfig);
                                        // The queue is created only after the configuration has
                                        // accepted it. A rejected configuration therefore leaves
                                        // no new queue, and its reason is passed back to the
                                        // caller.
                                        if (configured)
                                        {
                                            MessageController.createQueue(qConfig.Name);
                                            MessageController.checkForOrphans(qConfig.Name);
                                            status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_QADDED);
                                        }
                                        else
                                        {
                                            status.Delivered.Value = false;
                                            status.Delivered.Reason.Append(configured.Reason.ToString());
                                        }
                                    }
                                }
                                break;
                            case MessagingConfigurationOperations.RemoveQueue:
                                string qName = RemoveQueueConfigMessage.GetQueueName(message);
                                // Null and empty names are both rejected as a bad target before
                                // any lookup.
                                if (string.IsNullOrEmpty(qName))
                                {
                                    status.Delivered.Value = false;
                                    status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_BADTARGET);
                                }
                                else
                                {
                                    if (MessageController.queueExists(qName))
                                    {
                                        // As with adding, the configuration entry is removed
                                        // first, and the queue is destroyed only if that removal
                                        // succeeded.
                                        WhyBool configured = MessageController.removeQueueFromConfig(qName);
                                        if (configured)
                                        {
                                            MessageController.destroyQueue(qName);
                                            status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_QREMOVED);
                                        }
                                        else
                                        {
                                            status.Delivered.Value = false;
                                            status.Delivered.Reason.Append(configured.Reason.ToString());
                                        }
                                    }
                                    else
                                    {
                                        // Removing a queue that does not exist still counts as
                                        // delivered. Only the reason records that nothing was
                                        // removed.
                                        status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_NOQ);
                                    }
                                }
                                break;
                            // Reached only for defined operations other than AddQueue and
                            // RemoveQueue.
                            default:
                                status.Delivered.Value = false;
                                status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_BADOP);
                                break;
                        }
                    }
                    else
                    {
                        status.Delivered.Value = false;
                        status.Delivered.Reason.Append(Resources.ERR_MESSAGING_CONFIG_BADOP);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups or the MessageController calls marks the message
                // undelivered, with the full exception text as the reason. Reason text appended
                // earlier is kept.
                status.Delivered.Value = false;
                status.Delivered.Reason.Append(ex.ToString());
            }
            return status;
        }
    }
}
