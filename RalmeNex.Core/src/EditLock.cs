/*
 * Describes an edit lock on an object: the lock ID, object type and ID, user, host, application
 * and lock time. Each value is kept in the base class's _attributes under the name of an
 * AttributeName member. Every constructor funnels into init, and the private setters are used only
 * by OnClone. GetParents splits a lock ID into its leading segments, and GetSchema supplies the
 * XML schema type named by XmlSchemaProvider.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;

namespace RalmeNex
{
	[Serializable]
	[XmlSchemaProvider("GetSchema")]
	public class EditLock : WELROZOAutoKeyedBase
	{
		/// <summary>
		/// Member names double as keys into _attributes and as the full list returned by
		/// AttributeNames, so renaming one changes its stored key. ID and Deleted are listed, but
		/// init does not add them.
		/// </summary>
		public enum AttributeName
		{
			ID,
			LockID,
			ObjectType,
			ObjectID,
			UserName,
			LockedTime,
			RequestHost,
			Application,
			Deleted,
		}

		static EditLock() { }

		/// <summary>
		/// The "Unknown" placeholders give a valid instance that OnClone then overwrites field by
		/// field.
		/// </summary>
		public EditLock() : this("Unknown", ObjectClasses.Unknown, "Unknown", "Unknown", "Unknown", "Unknown") { }
		public EditLock(string lockID, ObjectClasses objectType, string objectID, string userName, string requestHost, string application)
		{ init(lockID, objectType, objectID, userName, requestHost, application); }
		/// <summary>
		/// The lock ID, object class and object ID all come from the lockable item; only the user,
		/// host and application are passed separately.
		/// </summary>
		public EditLock(IEditLockable lockable, string userName, string requestHost, string application)
		{
			if(lockable == null)
				throw new ArgumentNullException("lockable");
			init(lockable.EditLockID, lockable.EditLockObjectClass, lockable.EditLockObjectID, userName, requestHost, application);
		}

		#region Generic Attributes
		public string LockID
		{
			// The null check keeps a missing value as null, because Convert.ToString turns a null
			// object into an empty string.
			get { return _attributes[AttributeName.LockID.ToString()].Value == null ? null : Convert.ToString(_attributes[AttributeName.LockID.ToString()].Value); }
			private set { _attributes[AttributeName.LockID.ToString()].Value = value; }
		}
		public ObjectClasses ObjectType
		{
			get
			{
				// The stored value may be the enum from init or a string, and converting to text
				// then parsing case-insensitively handles both. An empty or unknown name makes
				// Enum.Parse throw ArgumentException.
				string val = Convert.ToString(_attributes[AttributeName.ObjectType.ToString()].Value);
				return (ObjectClasses)Enum.Parse(typeof(ObjectClasses), val, true);
			}
			private set { _attributes[AttributeName.ObjectType.ToString()].Value = value; }
		}
		public string ObjectID
		{
			get { return _attributes[AttributeName.ObjectID.ToString()].Value == null ? null : Convert.ToString(_attributes[AttributeName.ObjectID.ToString()].Value); }
			private set { _attributes[AttributeName.ObjectID.ToString()].Value = value; }
		}
		public string UserName
		{
			get { return _attributes[AttributeName.UserName.ToString()].Value == null ? null : Convert.ToString(_attributes[AttributeName.UserName.ToString()].Value); }
			private set { _attributes[AttributeName.UserName.ToString()].Value = value; }
		}
		public UniversalDateTime LockedTime
		{
			// This is a direct cast, so a stored value of any other type throws
			// InvalidCastException.
			get { return (UniversalDateTime)_attributes[AttributeName.LockedTime.ToString()].Value; }
			private set { _attributes[AttributeName.LockedTime.ToString()].Value = value; }
		}
		public string RequestHost
		{
			get { return _attributes[AttributeName.RequestHost.ToString()].Value == null ? null : Convert.ToString(_attributes[AttributeName.RequestHost.ToString()].Value); }
			private set { _attributes[AttributeName.RequestHost.ToString()].Value = value; }
		}
		public string Application
		{
			get { return _attributes[AttributeName.Application.ToString()].Value == null ? null : Convert.ToString(_attributes[AttributeName.Application.ToString()].Value); }
			private set { _attributes[AttributeName.Application.ToString()].Value = value; }
		}
		#endregion

		private void init(string lockID, ObjectClasses objectType, string objectID, string userName, string requestHost, string application)
		{
			_attributes.Add(AttributeName.LockID.ToString(), lockID);
			_attributes.Add(AttributeName.ObjectType.ToString(), objectType);
			_attributes.Add(AttributeName.ObjectID.ToString(), objectID);
			_attributes.Add(AttributeName.UserName.ToString(), userName);
			_attributes.Add(AttributeName.RequestHost.ToString(), requestHost);
			// The time is read from the clock at construction, including for the placeholder
			// instance that OnClone starts from; the clone's setter later replaces it with the
			// source's time.
			_attributes.Add(AttributeName.LockedTime.ToString(), UniversalDateTime.Now);
			_attributes.Add(AttributeName.Application.ToString(), application);
		}

		#region Implemented Abstract Members from WELROZOClassBase
		#region Class Descriptors
		public override string KeyColumn
		{
			get { return AttributeName.ID.ToString(); }
		}
		public override string[] AttributeNames
		{
			get { return Enum.GetNames(typeof(AttributeName)); }
		}
		public override string FriendlyName
		{
			// ToString also returns this, so both give the lock ID and can be null.
			get { return LockID; }
		}
		#endregion

		#region Validation Methods
		protected override void AddValidationRules()
		{
		}
		#endregion

		public override string ToString()
		{
			return FriendlyName;
		}

		protected override WELROZOClassBase OnClone(bool pristineCopy)
		{
			EditLock newclone = new EditLock();
			newclone.LockID = LockID;
			newclone.ObjectType = ObjectType;
			newclone.ObjectID = ObjectID;
			newclone.UserName = UserName;
			newclone.LockedTime = LockedTime;
			newclone.RequestHost = RequestHost;
			newclone.Application = Application;

			// The ID is copied only for a non-pristine copy of a lock that is not new. A pristine
			// copy, or a copy of a new lock, keeps the ID of a freshly built EditLock.
			if(!pristineCopy && !this.IsNew)
			{
				newclone.SetID(this.ID);
			}

			return newclone;
		}
		#endregion

		#region Static Helper Methods
		/// <summary>
		/// Splits the ID on Constants.EditLockIDSeperator and returns every segment except the
		/// last, in order. For example, three segments A, B and C give [A, B], and a single-segment
		/// ID gives an empty list.
		/// </summary>
		public static List<string> GetParents(string lockid)
		{
			List<string> parents = new List<string>();
			// The check runs after the list is created but before any split, so a rejected ID
			// throws ArgumentNullException.
			if(Utilities.IsNullOrEmpty(lockid))
			{
				throw new ArgumentNullException("lockid");
			}
			string[] temp = lockid.Split(Constants.EditLockIDSeperator);
			if(temp.Length > 1)
			{
				for(int i = 0; i < temp.Length - 1; i++)
				{
					parents.Add(temp[i]);
				}
			}
			return parents;
		}
		public static List<string> GetParents(EditLock editlock)
		{
			if(editlock == null)
			{
				throw new ArgumentNullException("editlock");
			}
			return GetParents(editlock.LockID);
		}

		public static XmlSchemaComplexType GetSchema(XmlSchemaSet schemaSet)
		{
			if(schemaSet == null)
				throw new ArgumentNullException("schemaSet");

			// In this static method, reflection resolves the declaring type, which is EditLock.
			Type type = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
			// The schema is located in this type's assembly under the framework namespace plus
			// ".xsd". Its complex type named after the class is returned, after the schema itself
			// is added to the caller's set.
			XmlSchema xs = Utilities.SchemaHelpers.GetSchema(type.Assembly, Constants.FrameworkCoreXmlNamespace + ".xsd", ref schemaSet);
			XmlSchemaComplexType xsct = Utilities.SchemaHelpers.GetComplexType(xs, type.Name);
			schemaSet.Add(xs);
			return xsct;
		}
		#endregion
	}
}
