/*
 * Holds PGP settings, namely an encrypt flag, a key file and a password, as a configuration
 * element that can also be written to and read from XML through IXmlSerializable. Static
 * descriptors registered in one collection back the typed accessors, as in the other elements.
 * WriteXml and ReadXml rely on a fixed child order: Encrypt, KeyFile, Password. ReadXml also
 * consumes the wrapping start and end tags, which WriteXml leaves to the caller.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using log4net;

namespace RalmeNex.Configuration
{
	[Serializable]
	[XmlRoot("PGPConfig")]
	public class PGPConfigElement : ConfigurationElement, IXmlSerializable
	{
		#region -Local Variables-

		private static ConfigurationProperty _encrypt;
		private static ConfigurationProperty _keyFile;
		private static ConfigurationProperty _password;
		private static ConfigurationPropertyCollection _props;

		#endregion

		#region -Private Variables-

		private ILog _log = LogManager.GetLogger(typeof(PGPConfigElement));

		#endregion

		#region -Constructors-

		static PGPConfigElement()
		{
			_props = new ConfigurationPropertyCollection();
			// encrypt carries a default of true but is also marked required, so a loaded element
			// must still state it; keyFile and password have no default.
			_encrypt = new ConfigurationProperty("encrypt", typeof(bool), true, ConfigurationPropertyOptions.IsRequired);
			_keyFile = new ConfigurationProperty("keyFile", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
			_password = new ConfigurationProperty("password", typeof(string), null, ConfigurationPropertyOptions.IsRequired);

			_props.Add(_encrypt);
			_props.Add(_keyFile);
			_props.Add(_password);
		}

		#endregion

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _props;
			}
		}

		#region IXmlSerializable Members

		[ConfigurationProperty("encrypt", IsRequired = true)]
		public bool Encrypt
		{
			get
			{
				return (bool)this[_encrypt];
			}
			set
			{
				this[_encrypt] = value;
			}
		}

		[ConfigurationProperty("keyFile", IsRequired = true)]
		public string KeyFile
		{
			get
			{
				return (string)this[_keyFile];
			}
			set
			{
				this[_keyFile] = value;
			}
		}

		[ConfigurationProperty("password", IsRequired = true)]
		public string Password
		{
			get
			{
				return (string)this[_password];
			}
			set
			{
				this[_password] = value;
			}
		}

		public XmlSchema GetSchema()
		{
			return (null);
		}

		public void ReadXml(XmlReader reader)
		{
			// Steps past the wrapper's start tag; the three children are then read strictly by
			// position and their names are not checked, so they must appear in the order WriteXml
			// emits.
			reader.ReadStartElement();

			// ReadElementContentAsBoolean accepts the XML boolean forms, for example "true" or
			// "1", and moves the reader to the next element.
			this.Encrypt = reader.ReadElementContentAsBoolean();
			this.KeyFile = reader.ReadElementContentAsString();
			this.Password = reader.ReadElementContentAsString();

			// Consumes the wrapper's end tag, leaving the reader positioned after this element for
			// the caller.
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			// XmlConvert writes "true" or "false", the lowercase form that the
			// case-sensitive XML boolean parsing in ReadXml accepts.
			writer.WriteElementString("Encrypt", XmlConvert.ToString(this.Encrypt));
			writer.WriteElementString("KeyFile", this.KeyFile);
			writer.WriteElementString("Password", this.Password);
		}

		#endregion
	}
}
