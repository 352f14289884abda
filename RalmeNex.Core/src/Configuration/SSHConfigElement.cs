/*
 * Holds SSH key settings, a private key and a pass phrase, as a configuration element that is also
 * XML-serialisable. Static descriptors back the two typed accessors, and both are required with no
 * default. WriteXml writes PrivateKey then PassPhrase, and ReadXml reads them back in the same
 * positional order inside the wrapping element.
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
	[XmlRoot("SSHConfig")]
	public class SSHConfigElement : ConfigurationElement, IXmlSerializable
	{
		#region -Local Variables-

		private static ConfigurationProperty _privateKey;
		private static ConfigurationProperty _passPhrase;
		private static ConfigurationPropertyCollection _props;

		#endregion

		#region -Private Variables-

		private ILog _log = LogManager.GetLogger(typeof(SSHConfigElement));

		#endregion

		#region -Constructors-

		static SSHConfigElement()
		{
			_props = new ConfigurationPropertyCollection();

			// With IsRequired and a null default, a loaded element lacking either attribute is
			// reported as an error by the configuration system.
			_privateKey = new ConfigurationProperty("privateKey", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
			_passPhrase = new ConfigurationProperty("passPhrase", typeof(string), null, ConfigurationPropertyOptions.IsRequired);

			_props.Add(_privateKey);
			_props.Add(_passPhrase);
		}

		#endregion

		#region -Properties-

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _props;
			}
		}

		[ConfigurationProperty("privateKey", IsRequired = true)]
		public string PrivateKey
		{
			get
			{
				return (string)this[_privateKey];
			}
			set
			{
				this[_privateKey] = value;
			}
		}

		[ConfigurationProperty("passPhrase", IsRequired = true)]
		public string PassPhrase
		{
			get
			{
				return (string)this[_passPhrase];
			}
			set
			{
				this[_passPhrase] = value;
			}
		}
		#endregion

		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return (null);
		}

		public void ReadXml(XmlReader reader)
		{
			// Enters the wrapper element, then reads the two children by position without checking
			// their names, so the order must match WriteXml.
			reader.ReadStartElement();

			this.PrivateKey = reader.ReadElementContentAsString();
			this.PassPhrase = reader.ReadElementContentAsString();

			// Consumes the closing tag so the reader ends up after this element.
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			// Only the children are written; the enclosing element comes from the serializer,
			// named by the XmlRoot attribute when this type is the root.
			writer.WriteElementString("PrivateKey", this.PrivateKey);
			writer.WriteElementString("PassPhrase", this.PassPhrase);
		}

		#endregion
	}
}
