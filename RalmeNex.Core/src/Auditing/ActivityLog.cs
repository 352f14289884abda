/*
 * Builds an audit-log record whose fields live as named attribute states in the inherited
 * _attributes collection, keyed by the AttributeName enum names. Every constructor funnels into
 * init, which stores the ID, cuts each text field to a fixed maximum length and wraps the
 * timestamp in a UniversalDateTime. The property getters read those entries back by the same
 * names. One constructor first flattens an AuditInfo entry into these fields. Equality, hashing
 * and ordering all go through the ID alone, and GetSchema supplies the XML schema named by the
 * XmlSchemaProvider attribute.
 */
#region Using Directives

using System;
using RalmeNex.Validation;
using System.Xml.Serialization;
using static RalmeNex.Utilities;


#endregion

namespace RalmeNex.Auditing
{
	/// <summary>
	/// Provides type safe operations on an ActivityLog object.
	/// </summary>
	[Serializable]
	[XmlSchemaProvider("GetSchema")]
	public class ActivityLog
		: WELROZOClassBase
	{
		#region Enums

		///<summary>
		///</summary>
		public enum AttributeName
		{
			#region enum values
			///<summary>
			///</summary>
			ID,
			///<summary>
			///</summary>
			AffectedObjectType,
			///<summary>
			///</summary>
			AffectedObject,
			///<summary>
			///</summary>
			Application,
			///<summary>
			///</summary>
			ActivityType,
			///<summary>
			///</summary>
			Date_Time,
			///<summary>
			///</summary>
			GroupName,
			///<summary>
			///</summary>
			UserName,
			///<summary>
			///</summary>
			Severity,
			///<summary>
			///</summary>
			Description,
			///<summary>
			///</summary>
			TransactionId,
			///<summary>
			///</summary>
			Deleted
			#endregion
		}
		#endregion

		#region Methods
		/// <summary>
		/// 
		/// </summary>
		/// <param name="entry"></param>
		public ActivityLog(AuditInfo entry)
		{
			Log.DebugFormat(GlobalResources.Logging.LOG_CONSTRUCTOR_FORMAT_BASE, string.Empty);

			// The key is appended in parentheses only when ObjectKey is neither null nor empty:
			// friendly name "Batch" with key "42" gives "Batch(42)", and with an empty key just
			// "Batch". A null entry throws here.
			string fmt = "{0}" + ((entry.ObjectKey != null && entry.ObjectKey != string.Empty) ? "({1})" : "");
			string affectedObject = String.Format(fmt, entry.ObjectFriendlyName, entry.ObjectKey);

			// The activity type becomes class and operation joined by "::". ScopeID fills init's
			// last parameter, so it is stored as the transaction id.
			init(entry.EntryId, entry.ObjectType, affectedObject, entry.Application, String.Format("{0}::{1}",entry.ActivityClass, entry.ActivityOperation), entry.Group, entry.User, entry.Severity, entry.Description, entry.TimeStamp, entry.ScopeID);
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="affectedObjectType"></param>
		/// <param name="affectedObject"></param>
		/// <param name="application"></param>
		/// <param name="activityType"></param>
		/// <param name="groupName"></param>
		/// <param name="userName"></param>
		/// <param name="severity"></param>
		/// <param name="description"></param>
		/// <param name="transactionId"></param>
		public ActivityLog(string ID, 
				string affectedObjectType, 
				string affectedObject, 
				string application, 
				string activityType, 
				string groupName, 
				string userName, 
				string severity, 
				string description,
				string transactionId): this (ID, affectedObjectType, affectedObject, application, activityType, groupName, userName, severity, description, transactionId, DateTime.Now)
		{
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="affectedObjectType"></param>
		/// <param name="affectedObject"></param>
		/// <param name="application"></param>
		/// <param name="activityType"></param>
		/// <param name="groupName"></param>
		/// <param name="userName"></param>
		/// <param name="severity"></param>
		/// <param name="description"></param>
		/// <param name="transactionId"></param>
		/// <param name="timestamp"></param>
		public ActivityLog(string ID,
			string affectedObjectType,
			string affectedObject,
			string application,
			string activityType,
			string groupName,
			string userName,
			string severity,
			string description,
			string transactionId,
			UniversalDateTime timestamp)
		{
			Log.DebugFormat(GlobalResources.Logging.LOG_CONSTRUCTOR_FORMAT_BASE, string.Empty);
				
			// The UniversalDateTime timestamp goes to init's DateTime parameter through an
			// implicit conversion, and init wraps it again.
			init(ID, affectedObjectType, affectedObject, application, activityType, groupName, userName, severity, description, timestamp, transactionId);
		}

		/// <summary>
		/// 
		/// </summary>
		public ActivityLog()
		{
			Log.DebugFormat(GlobalResources.Logging.LOG_CONSTRUCTOR_FORMAT_BASE, string.Empty);

			// Every text field starts empty and the timestamp is the current local time, so init's
			// Length checks never meet a null on this path.
			init(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, DateTime.Now, string.Empty);
		}
		/// <summary>
		/// Both KeyColumn and Key return null for this type; identity comes instead from the ID
		/// attribute through Equals, GetHashCode and OnCompareTo.
		/// </summary>
		public override string KeyColumn
		{
			get
			{
				return null;
			}
		}
		public override string Key
		{
			get
			{
				return null;
			}
		}
		#endregion

		#region Properties
		///<summary>
		///</summary>
		
		public string ID
		{
			get
			{
				// The other getters turn a null value into an empty string through
				// Convert.ToString, but this one returns null when the stored ID is null.
				return _attributes[AttributeName.ID.ToString()].Value == null ? null : System.Convert.ToString(_attributes[AttributeName.ID.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string AffectedObjectType
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.AffectedObjectType.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string AffectedObject
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.AffectedObject.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string Application
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.Application.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string ActivityType
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.ActivityType.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public UniversalDateTime Date_Time
		{
			get
			{
				// The cast holds because init always stores a UniversalDateTime under this name.
				return (UniversalDateTime) _attributes[AttributeName.Date_Time.ToString()].Value;
			}
			// Private; within this class only OnClone sets it, to carry over the source record's
			// timestamp.
			private set
			{
				_attributes[AttributeName.Date_Time.ToString()].Value = value;
			}
		}
		///<summary>
		///</summary>
		
		public string GroupName
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.GroupName.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string UserName
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.UserName.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string Severity
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.Severity.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string Description
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.Description.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		
		public string TransactionId
		{
			get
			{
				return Convert.ToString(_attributes[AttributeName.TransactionId.ToString()].Value);
			}
		}
		///<summary>
		///</summary>
		public override string[] AttributeNames
		{
			get
			{
				Type e = typeof(AttributeName);
				// Returns every AttributeName member in declaration order, including Deleted, for
				// which init stores no attribute.
				return Enum.GetNames(e);
			}
		} // Attribute Names Property
		#endregion

		#region Clone

		/// <summary>
		/// 
		/// </summary>
		/// <param name="pristineCopy"></param>
		/// <returns></returns>
		protected override WELROZOClassBase OnClone(bool pristineCopy)
		{
			// The copy goes through the ten-argument constructor, which re-runs init on already
			// truncated values and stamps the current time. The ID is passed along for pristine
			// and non-pristine copies alike.
			ActivityLog obj = new ActivityLog(ID, AffectedObjectType, AffectedObject,
			                                  Application, ActivityType, GroupName,
			                                  UserName, Severity, Description,
			                                  TransactionId);
			// SetID is called only for a non-pristine copy of a record that is not new.
			if ((!pristineCopy) && (!IsNew))
				obj.SetID(ID);
			// Replaces the current time stamped by the constructor with this record's own
			// timestamp.
			obj.Date_Time = Date_Time;

			return obj;
		}

		#endregion

		#region Constructors & Initialization
		/// <summary>
		/// 
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="affectedObjectType"></param>
		/// <param name="affectedObject"></param>
		/// <param name="application"></param>
		/// <param name="activityType"></param>
		/// <param name="timestamp"></param>
		/// <param name="groupName"></param>
		/// <param name="userName"></param>
		/// <param name="severity"></param>
		/// <param name="description"></param>
		/// <param name="transactionId"></param>
		private void init(string ID,
				string affectedObjectType,
				string affectedObject,
				string application,
				string activityType,
				string groupName,
				string userName,
				string severity,
				string description,
				DateTime timestamp,
				string transactionId)
		{

			// Create attribute states
			WELROZOAttributeState welrozoAttState = null;
			
			// *** Primary Key
			_attributes.Add(AttributeName.ID.ToString(), ID);
			// ID was stored raw through Add, unlike the attribute states built below. Every other
			// text parameter must be non-null, because each is read through Length. Longer values
			// are cut to their first 32 characters for type, application, group, user and
			// severity, 40 for the affected object, 256 for the description and 64 for the
			// transaction id.
			string attrVal = null;
			UniversalDateTime attrPosixVal;

			// *** Affected Type
			attrVal = affectedObjectType.Length > 32 ? affectedObjectType.Substring(0, 32) : affectedObjectType;
			welrozoAttState = new WELROZOAttributeState(AttributeName.AffectedObjectType.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			// *** Affected Object
			attrVal = affectedObject.Length > 40 ? affectedObject.Substring(0, 40) : affectedObject;
			welrozoAttState = new WELROZOAttributeState(AttributeName.AffectedObject.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			// *** Application
			attrVal = application.Length > 32 ? application.Substring(0, 32) : application;
			welrozoAttState = new WELROZOAttributeState(AttributeName.Application.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			// *** Activity Type
			attrVal = activityType;
			// Long activity types keep their tail rather than their head, so the end of a
			// "Class::Operation" string is kept.
			if(attrVal.Length>128)
			{
				// For a 200-character value, startIndex is 75, and characters 75 to 199 follow
				// "...", giving exactly 128.
				int startIndex = attrVal.Length - 125;
				attrVal =  "..." + attrVal.Substring(startIndex, 125);
			}
			welrozoAttState = new WELROZOAttributeState(AttributeName.ActivityType.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			
			// *** TimeStamp
			attrPosixVal = new UniversalDateTime(timestamp);
			// Wrapping here means the stored value is a UniversalDateTime whichever constructor
			// ran.
			welrozoAttState = new WELROZOAttributeState(AttributeName.Date_Time.ToString(), attrPosixVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			// *** GroupName
			attrVal = groupName.Length > 32 ? groupName.Substring(0, 32) : groupName;
			welrozoAttState = new WELROZOAttributeState(AttributeName.GroupName.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			// *** UserName
			attrVal = userName.Length > 32 ? userName.Substring(0, 32) : userName;
			welrozoAttState = new WELROZOAttributeState(AttributeName.UserName.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

			// *** Severity
			attrVal = severity.Length > 32 ? severity.Substring(0, 32) : severity;
			welrozoAttState = new WELROZOAttributeState(AttributeName.Severity.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;
			
			// *** Description
			attrVal = description.Length > 256 ? description.Substring(0, 256) : description;
			welrozoAttState = new WELROZOAttributeState(AttributeName.Description.ToString(), attrVal);
            _attributes[welrozoAttState.Name] = welrozoAttState;

			// *** TransactionId
			attrVal = transactionId.Length > 64 ? transactionId.Substring(0, 64) : transactionId;
			welrozoAttState = new WELROZOAttributeState(AttributeName.TransactionId.ToString(), attrVal);
			_attributes[welrozoAttState.Name] = welrozoAttState;

		}		
		#endregion

		#region Validation
		/// <summary>
		/// No validation rules are registered for this type.
		/// </summary>
		protected override void AddValidationRules()
		{
		}
		#endregion

		#region ToString

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Hashes the ID only, matching Equals; a record whose ID is null throws here.
			return ID.GetHashCode();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			ActivityLog welrozoClass = obj as ActivityLog;
			// Null or any other type is simply unequal; otherwise equality means OnCompareTo finds
			// the same ID.
			if (welrozoClass == null)
				return false;
			return (OnCompareTo(obj) == 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		protected override int OnCompareTo(object obj)
		{
			ActivityLog welrozoClass = obj as ActivityLog;
			if (welrozoClass == null)
				throw new ArgumentException(
						string.Format(GlobalResources.CommonErrors.ERR_INCOMPARABLETYPE, this.GetType(), obj.GetType()));
			
			// Orders by ID with string.CompareTo, which compares using the current culture; a null
			// ID on this record throws.
			int res = ID.CompareTo(welrozoClass.ID);
			return res;
		}
		#endregion

		#region Xml Serialization

		public static System.Xml.Schema.XmlSchemaComplexType GetSchema(System.Xml.Schema.XmlSchemaSet schemaSet)
		{
			if (schemaSet == null)
				throw new ArgumentNullException("schemaSet");

			// Reflection yields ActivityLog, so the schema comes from this assembly and the
			// complex type is looked up by the class name.
			System.Type type = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
			// The resource name is the framework model namespace constant plus ".xsd". schemaSet
			// is passed by ref, so the helper can replace the caller's set.
			var result = SchemaHelpers.GetSchema(type.Assembly, Constants.FrameworkModelXmlNamespace + ".xsd", ref schemaSet);
			var complexType = SchemaHelpers.GetComplexType(result, type.Name);
			// The loaded schema is added to the set before the complex type is returned, as an
			// XmlSchemaProvider method must do.
			schemaSet.Add(result);

			return complexType;
		}

		#endregion
	} // ActivityLog class
}
