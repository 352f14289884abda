/*
 * Application message reporting that a file was created. It records the file type, name, folder,
 * creation time and the object class and id the file belongs to as message properties. The
 * constructor also builds a subject from these, and each getter converts its property back to the
 * expected type.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
	[Serializable]
	public class FileCreatedMessage : ApplicationMessage, ISerializable
	{
		#region Message properties...

		const string _fileType = "filetype";
		const string _fileName = "filename";
		const string _fileFolder = "filefolder";
		const string _createDate = "createdate";
		const string _objectClass = "objectclass";
		const string _objectId = "objectid";

		#endregion Message properties...

		public FileCreatedMessage(string queue, string user, string application, string host, 
      FileTypes fileType, string fileName, string fileFolder, DateTime created, ObjectClasses objectClass, string objectId)	:
			base(queue, user, application, host)
		{
			AddProperty(_fileType, fileType);
			AddProperty(_fileName, fileName);
			AddProperty(_fileFolder, fileFolder);
			AddProperty(_createDate, created);
			AddProperty(_objectClass, objectClass);
			AddProperty(_objectId, objectId);

			// Joins folder and name with a backslash, so folder D:\out and name a.txt appear as
			// D:\out\a.txt, preceded by the file type and followed by the time and user.
			Subject = string.Format("{0} File Created: {1}\\{2} @ {3} by {4}", 
        fileType, fileFolder, fileName, created, user);
		}

		public FileCreatedMessage(SerializationInfo info, StreamingContext context) : base(info, context) { }

		#region Message Properties...

		/// <summary>
		/// Accepts the stored value either as the enum itself or as its string form.
		/// </summary>
		public FileTypes Filetype
		{
			get 
			{
        // Convert.ToString turns a missing value into an empty string, which Enum.Parse rejects.
        string val = Convert.ToString(GetProperty(_fileType));
				return (FileTypes)Enum.Parse(typeof(FileTypes), val); 
			}
		}

		public string FileName { get { return GetProperty(_fileName) as string; } }

		public string FileFolder { get { return GetProperty(_fileFolder) as string; } }

		public DateTime CreateDate
		{
			get 
      {
        object val = GetProperty(_createDate);
        // A missing createdate gives DateTime.MinValue instead of an unboxing failure.
        if(val != null) return (DateTime)val;
        else return DateTime.MinValue;
      }
		}

		/// <summary>
		/// Reads the stored value the same way as Filetype.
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

		#endregion Message Properties...

		#region ISerializable Members...

		public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}

		#endregion ISerializable Members...
	}
}
