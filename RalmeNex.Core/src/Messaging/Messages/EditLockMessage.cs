/*
 * Application message announcing that an edit lock was taken or released. It takes the user,
 * application and host from the lock itself and stores the lock and the locked flag as properties.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
	[Serializable]
	public class EditLockMessage : ApplicationMessage, ISerializable
	{
		const string _editLock = "editlock";
		[NonSerialized]
		EditLock _lock = null;

		EditLockMessage() : base(string.Empty, string.Empty, string.Empty, string.Empty) { }

		public EditLockMessage(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public EditLockMessage(EditLock editLock, bool locked, string queue) :
      base(queue, editLock.UserName, editLock.Application, editLock.RequestHost)
		{
			AddProperty(_editLock, editLock);
			AddProperty(_locked, locked);
			// The locked constant doubles as the word in the subject, so a true flag reads
			// EditLock (locked) and false reads EditLock (unlocked).
			Subject =
			  string.Format("EditLock ({0}), for [{1}] by {2}.{3} at {4}",
			    locked ? _locked : "unlocked", editLock.LockID, editLock.RequestHost, editLock.UserName, editLock.LockedTime);
		}

		private const string _locked = "locked";
		public bool Locked { get { return (bool)GetProperty(_locked); } }

		public EditLock EditLock
		{
			get
			{
				// Caches the first lookup; the field is not serialized, so a deserialized message
				// fetches the lock from its properties again.
				if (_lock == null)
				{
					_lock = (EditLock)GetProperty(_editLock);
				}
				return _lock;
			}
		}

		#region ISerializable Members...

		public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}

		#endregion ISerializable Members...
	}
}
