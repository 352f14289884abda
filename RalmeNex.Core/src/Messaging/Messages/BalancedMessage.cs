/*
 * Application message announcing that an object has gone into or out of balance. The constructor
 * stores the object class, object id and balance flag as message properties and builds the subject
 * from them, and the getters read those properties back.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
	[Serializable]
	public class BalancedMessage : ApplicationMessage, ISerializable
	{
		#region property keys...

		private const string _objectClass = "objectclass";
		private const string _objectId = "objectid";
		private const string _inBalance = "inbalance";

		#endregion property keys...

		public BalancedMessage(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public BalancedMessage(string queue, string user, string application, string host, 
      ObjectClasses objectClass, string objectId, bool inBalance) : base(queue, user, application, host)
		{
			AddProperty(_objectClass, objectClass);
			AddProperty(_objectId, objectId);
			AddProperty(_inBalance, inBalance);

			// With inBalance false and id 17, the subject starts with Out of Balance: and ends
			// with the class name and 17; with true it starts with In Balance:.
			Subject = string.Format("{0} Balance: {1} {2}", inBalance ? "In" : "Out of", objectClass, objectId);
		}

		#region Message Properties...

		/// <summary>
		/// Parses the stored value's text form, so this throws if the property is missing,
		/// since Enum.Parse rejects an empty string.
		/// </summary>
		public ObjectClasses ObjectClass
		{
			get 
			{ 
				string val = Convert.ToString(GetProperty(_objectClass));
				return (ObjectClasses)Enum.Parse(typeof(ObjectClasses), val); 
			}
		}

		public string ObjectId { get { return GetProperty(_objectId) as string; } }

		/// <summary>
		/// Unboxing throws if the inbalance property is missing.
		/// </summary>
		public bool InBalance { get { return (bool)GetProperty(_inBalance); } }
		#endregion Message Properties...

		#region ISerializable Members...

		public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
		#endregion ISerializable Members...
	}
}
