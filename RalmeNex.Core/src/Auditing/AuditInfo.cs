/*
 * Holds one audit record: the affected object's type, key and name, the application, activity
 * class and operation, group, user, severity, description, scope, an entry ID and a creation time.
 * The ID starts as a new GUID string and becomes locked either in the constructor or on the first
 * valid EntryId assignment, after which later assignments are ignored. Custom serialization writes
 * every field in GetObjectData and reads them back in the protected constructor. Clone and
 * ToString give a copy and a multi-line text form.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace RalmeNex.Auditing
{
/// <summary>
/// The runtime calls GetObjectData to write and the protected (SerializationInfo, StreamingContext)
/// constructor to read, so the key strings in both must stay identical.
/// </summary>
[Serializable]
public class AuditInfo: ISerializable, ICloneable
{
    #region fields
    /// <summary>
    /// Each new instance gets a GUID string here, locked or not, so a freshly constructed entry
    /// always has a non-empty ID.
    /// </summary>
    private string _entryID = System.Guid.NewGuid().ToString();
    /// <summary>
    /// True once the ID is fixed; setImmutableEntryID and the EntryId setter both check it, and it
    /// is saved under "idset".
    /// </summary>
    private bool _idlocked = false;

    private string _objecttype = String.Empty;
    private string _objectKey = String.Empty;
    private string _objectName = String.Empty;
    private string _app = String.Empty;
    private string _actClass = String.Empty;
    private string _actOp = String.Empty;
    /// <summary>
    /// Has no initializer; every constructor assigns it.
    /// </summary>
    private DateTime _timeStamp;
    private string _group = String.Empty;
    private string _user = String.Empty;
    private string _severity = String.Empty;
    private string _description = String.Empty;
    private string _scopeid = String.Empty;
    #endregion

    #region constructors
    /// <summary>
    /// With true the GUID generated above is locked at once; with false it stays replaceable once
    /// through EntryId. The timestamp is local time at creation.
    /// </summary>
    public AuditInfo(bool generateImmutableEntryId)
    {
        if (generateImmutableEntryId)
        {
            setImmutableEntryID(_entryID);
        }
        _timeStamp = DateTime.Now;
    }

    /// <summary>
    /// String arguments are stored as given, null included, so these properties can return null
    /// despite the String.Empty defaults.
    /// </summary>
    public AuditInfo(bool generateImmutableEntryID, string ObjectType, string ObjectKey, string ObjectFriendlyName, string Application, 
        string ActivityClass, string ActivityOperation, string Group, string User, string Severity, string Description, string ScopeID)
    {
        if (generateImmutableEntryID)
        {
            setImmutableEntryID(_entryID);
        }
        _timeStamp = DateTime.Now;
        _objecttype = ObjectType;
        _objectKey = ObjectKey; 
        _objectName = ObjectFriendlyName;
        _app = Application;
        _actClass = ActivityClass;
        _actOp = ActivityOperation;
        _group = Group;
        _user = User;
        _severity = Severity;
        _description = Description;
        _scopeid = ScopeID;
    }

    /// <summary>
    /// Restores the lock flag along with the ID, so a locked entry stays locked after a round trip,
    /// and keeps the serialized timestamp instead of the current time.
    /// </summary>
    protected AuditInfo(SerializationInfo info, StreamingContext context)
    {
        _entryID = info.GetString("entryid");
        _idlocked = info.GetBoolean("idset");

        _objecttype = info.GetString("objecttype");
        _objectKey = info.GetString("objectkey");
        _objectName = info.GetString("objectname");
        _app = info.GetString("app");
        _actClass = info.GetString("activityclass");
        _actOp = info.GetString("activityoperation");
        _timeStamp = info.GetDateTime("timestamp");
        _group = info.GetString("group");
        _user = info.GetString("user");
        _severity = info.GetString("severity");
        _description = info.GetString("description");
        _scopeid = info.GetString("scopeid");
    }
    #endregion


    /// <summary>
    /// Sets and locks in one step; a second call throws InvalidOperationException. Being virtual,
    /// an override changes what both the constructors and the EntryId setter do.
    /// </summary>
    protected virtual void setImmutableEntryID(String id)
    {
        if (_idlocked)
            throw new InvalidOperationException();
        _entryID = id;
        _idlocked = true;
    }

    #region public properties
    public string EntryId
    {
        get 
        {
            return _entryID;
        }

        // Only takes effect while unlocked; afterwards assignment silently does nothing. Example:
        // new AuditInfo(false), then EntryId = "A" stores and locks "A"; a later EntryId = "B"
        // leaves "A".
        set
        {
            if (!_idlocked)
            {
                // Null or empty is rejected only in the unlocked state; once locked even null is
                // ignored without an exception.
                if (value == null || value == string.Empty)
                    throw new ArgumentNullException("value");
                setImmutableEntryID(value);
            }
        }
    } // EntryId

    public string ObjectType
    {
        get 
        { 
            return _objecttype;
        }

        set
        {
            _objecttype = value;
        }
    } // ObjectType

    public string ObjectKey
    {
        get 
        { 
            return _objectKey;
        }

        set
        {
            _objectKey = value;
        }
    } // ObjectKey

    public string ObjectFriendlyName
    {
        get 
        { 
            return _objectName;
        }

        set
        {
            _objectName = value;
        }
    } // ObjectFriendlyName

    public string Application
    {
        get 
        { 
            return _app;
        }

        set
        {
            _app = value;
        }
    } // Application

    public string ActivityClass
    {
        get 
        { 
            return _actClass;
        }

        set
        {
            _actClass = value;
        }
    } // ActivityClass

    public string ActivityOperation
    {
        get 
        { 
            return _actOp;
        }

        set
        {
            _actOp = value;
        }
    } // ActivityOperation

    /// <summary>
    /// Read-only; only the constructors set it.
    /// </summary>
    public DateTime TimeStamp
    {
        get 
        { 
            return _timeStamp;
        }
    }   // TimeStamp

    public string Group
    {
        get 
        { 
            return _group;
        }

        set
        {
            _group = value;
        }
    } // Group

    public string User
    {
        get 
        { 
            return _user;
        }

        set
        {
            _user = value;
        }
    } // User

    public string Severity
    {
        get 
        { 
            return _severity;
        }

        set
        {
            _severity = value;
        }
    } // Severity

    public string Description
    {
        get 
        { 
            return _description;
        }

        set
        {
            _description = value;
        }
    } // Description


    public string ScopeID
    {
        get 
        { 
            return _scopeid;
        }

        set
        {
            _scopeid = value;
        }
    } // ScopeID
    #endregion

    #region helper functions
    /// <summary>
    /// Goes through the full constructor, so the copy gets a new GUID and the current time rather
    /// than the source's, and is locked exactly when the source was locked.
    /// </summary>
    public AuditInfo Clone()
    {
        return new AuditInfo(_idlocked, _objecttype, _objectKey, _objectName, _app, _actClass, _actOp, _group, _user, _severity, _description, _scopeid);
    }

    /// <summary>
    /// Explicit interface member, so ICloneable callers get the same copy as the typed Clone.
    /// </summary>
    object ICloneable.Clone()
    {
        return Clone();
    }

    /// <summary>
    /// Writes one "Label: value" line per entry with AppendLine's line ending; TimeStamp is
    /// formatted with the current culture.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine(String.Format("AffectedObjectType: {0}", this.ObjectType));
        sb.AppendLine(String.Format("AffectedObject: {0}", this.ObjectFriendlyName));
        sb.AppendLine(String.Format("ActivityClass: {0}", this.ActivityClass));
        sb.AppendLine(String.Format("ActivityOperation: {0}", this.ActivityOperation));
        sb.AppendLine(String.Format("Application: {0}", this.Application));
        sb.AppendLine(String.Format("ActivityType: {0}", this.ActivityOperation));
        sb.AppendLine(String.Format("DateTime: {0}", this.TimeStamp));
        sb.AppendLine(String.Format("GroupName: {0}", this.Group));
        sb.AppendLine(String.Format("UserName: {0}", this.User));
        sb.AppendLine(String.Format("Severity: {0}", this.Severity));
        sb.AppendLine(String.Format("Description: {0}", this.Description));

        return sb.ToString();
    }
    #endregion

    #region ISerializable members
    /// <summary>
    /// Writes all fourteen fields under the keys the protected constructor reads; renaming a key
    /// breaks reading previously serialized data.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        info.AddValue("entryid", _entryID);
        info.AddValue("idset", _idlocked);
        info.AddValue("objecttype", _objecttype);
        info.AddValue("objectkey", _objectKey);
        info.AddValue("objectname", _objectName);
        info.AddValue("app", _app);
        info.AddValue("activityclass", _actClass);
        info.AddValue("activityoperation", _actOp);
        info.AddValue("timestamp", _timeStamp);
        info.AddValue("group", _group);
        info.AddValue("user", _user);
        info.AddValue("severity", _severity);
        info.AddValue("description", _description);
        info.AddValue("scopeid", _scopeid);
    }
    #endregion
}
}
