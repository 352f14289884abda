using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
    ///<summary>
    /// A reference message type to notify remote objects that the distributor machine is going away.
    ///</summary>
    [Serializable]
    public class DistributorShutdownMessage : ApplicationMessage, ISerializable
    {
        /// <summary>
        /// Basic constructor.
        /// </summary>
        public DistributorShutdownMessage()
        {
            // The subject is set only here. A deserialized instance carries whatever subject was
            // sent.
            Subject = "Distributor received the shutdown command.";
        }

        /// <summary>
        /// Initializes an instance of the type from a serialized object.
        /// </summary>
        public DistributorShutdownMessage(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Populates the serialization data for the instance.
        /// </summary>
        public new void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
