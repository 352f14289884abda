/*
 * Base for application messages. It stores the sending user, application and host as message
 * properties and keeps a list of failed recipients. FailedRecipients creates that list lazily,
 * GetObjectData serializes it as a count plus numbered entries, and the protected constructor
 * rebuilds it from those. OnWriteXml and OnReadXml handle the list after the base message content.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Xml;
using System.Security.Permissions;

namespace RalmeNex.Messaging.Messages
{
	[Serializable]
	public abstract class ApplicationMessage : Message, ISerializable
	{
		List<string> _failedRecipients;

		public ApplicationMessage(string queue, string user, string application, string host)
		{
			this.Queue = queue;
			this.Type = MessageType.Application;
			this.AddProperty(_user, user);
			this.AddProperty(_application, application);
			this.AddProperty(_host, host);
		}

		/// <summary>
		/// Fills queue, user, application and host from MessageController.WellKnownAppQueue, the
		/// current user name from Environment and the ProcessIdentity values.
		/// </summary>
		public ApplicationMessage() : this(MessageController.WellKnownAppQueue, Environment.UserName, ProcessIdentity.ExecutableName, ProcessIdentity.Hostname)
		{
		}

		protected ApplicationMessage(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			_failedRecipients = new List<string>();

			// Reads back the layout GetObjectData writes: frc holds the count and fr.0, fr.1 and
			// so on hold the entries, so a count of 2 reads fr.0 and fr.1.
			int cnt = info.GetInt32("frc");
			for (int i=0; i < cnt; i++)
			{
				_failedRecipients.Add(info.GetString(string.Format("fr.{0}", i)));
			}
		}

		#region Message Properties...

		private const string _user = "user";
		public string User { get { return GetProperty(_user) as string; } }

		private const string _application = "application";
		public string Application { get { return GetProperty(_application) as string; } }

		private const string _host = "host";
		public string Host { get { return GetProperty(_host) as string; } }

		public List<string> FailedRecipients
		{
			get
			{
				// On first access the new list is also stored as the failedRecips property.
				if (_failedRecipients == null)
				{
					_failedRecipients = new List<string>();
					AddProperty("failedRecips", _failedRecipients);
				}
				return _failedRecipients;
			}
		}

		#endregion Message Properties...

		#region ISerializable Members...

		public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Reading FailedRecipients here creates the list if needed, so frc is always written,
			// as 0 when nothing failed.
			info.AddValue("frc", this.FailedRecipients.Count);
			for (int i = 0; i < this.FailedRecipients.Count; i++)
			{
				info.AddValue(string.Format("fr.{0}", i), FailedRecipients[i]);
			}
		}

		#endregion ISerializable Members...

		#region xmler...

		protected override void OnReadXml(XmlReader reader)
		{
			base.OnReadXml(reader);

			// An empty FailedRecipients element adds nothing; otherwise the text of each child
			// element is appended to the list.
			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					reader.ReadStartElement();
					this.FailedRecipients.Add(reader.ReadContentAsString());
					reader.ReadEndElement();
				}
			}
		}

		protected override void OnWriteXml(XmlWriter writer)
		{
			base.OnWriteXml(writer);
			// Wraps each recipient in its own FailedRecipient element inside one FailedRecipients
			// element, which is the shape OnReadXml walks.
			writer.WriteStartElement("FailedRecipients");
			foreach (string mail in this.FailedRecipients)
			{
				writer.WriteStartElement("FailedRecipient");
				writer.WriteString(mail);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		#endregion xmler...
	}
}
