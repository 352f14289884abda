/*
 * Base for messaging-configuration messages, which go to the given configuration queue with a
 * subject naming the operation.
 */
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
	public abstract class ConfigurationMessage : Message, ISerializable
	{
		protected ConfigurationMessage(string configQueue, MessagingConfigurationOperations op, 
      string initiatingProcess, string initiatingUser) :
			base(configQueue, MessageType.MessagingConfiguration, 
      string.Format("Configuration: Operation = {0}", op.ToString()), string.Empty, initiatingProcess, initiatingUser)
		{
			AddProperty("Operation", op);
		}

		protected ConfigurationMessage(SerializationInfo info, StreamingContext context) : base(info, context) { }

		/// <summary>
		/// The cast unboxes the stored Operation value, so it throws if the property is absent.
		/// </summary>
		public MessagingConfigurationOperations Operation { get { return (MessagingConfigurationOperations)GetProperty("Operation"); } }
	}
}
