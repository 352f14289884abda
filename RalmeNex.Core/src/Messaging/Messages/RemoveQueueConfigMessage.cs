/*
 * Configuration message asking for a queue to be removed, recording the current process name as
 * initiator and the queue name under QueueName.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
	[Serializable]
	public class RemoveQueueConfigMessage : ConfigurationMessage, ISerializable
	{
		public RemoveQueueConfigMessage(string configQueue, string qname, string initiatingUser) :
			base (configQueue, MessagingConfigurationOperations.RemoveQueue, ProcessIdentity.Name, initiatingUser)
		{
			AddProperty("QueueName", qname);
		}

		protected RemoveQueueConfigMessage(SerializationInfo info, StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Works on any Message and returns null when QueueName is absent or not a string.
		/// </summary>
		public static string GetQueueName(Message msg) { return msg.GetProperty("QueueName") as string; }
	}
}
