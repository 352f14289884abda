/*
 * Builds an AddQueue configuration message that carries a queue's configuration under the
 * "QueueConfig" property, and reads it back for the handler that applies it.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
    [Serializable]
    public class AddQueueConfigMessage : ConfigurationMessage, ISerializable
    {

        public AddQueueConfigMessage(string configQueue,
            Configuration.QueueConfigElement config, string initiatingUser)
            : base(configQueue, MessagingConfigurationOperations.AddQueue, ProcessIdentity.Name,
            initiatingUser)
        {
            AddProperty("QueueConfig", config);
        }

        protected AddQueueConfigMessage(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public static Configuration.QueueConfigElement GetQueueConfig(Message msg)
        {
            // The as cast returns null when the property is missing or holds another type, and
            // ConfigurationMessageHandler reports that as a bad target.
            return msg.GetProperty("QueueConfig") as Configuration.QueueConfigElement;
        }
    }
}
