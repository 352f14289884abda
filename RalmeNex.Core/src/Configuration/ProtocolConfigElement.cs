/*
 * Configuration element that pairs a required name and handler type string with a
 * MessagingProtocols value. The configuration system reads and writes these values through the
 * static property bag returned by Properties. ReadXml and WriteXml carry the same three values as
 * Name, Protocol and MessageHandlerType child elements, in that fixed order.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Configuration;

using RalmeNex.Messaging;
using System.Xml;

namespace RalmeNex.Configuration
{
	[Serializable]
    [XmlRoot(ElementName = "ProtocolConfig")]
	public class ProtocolConfigElement : ConfigurationElement, IXmlSerializable 
	{
		private static ConfigurationProperty   _name;
		private static ConfigurationProperty   _handlerType;
		private static ConfigurationProperty   _protocol;
		private static ConfigurationPropertyCollection _props;

		/// <summary>
		/// Builds the property descriptors once per type, and every instance returns this same
		/// collection from Properties, so these three keys define the element's attributes.
		/// </summary>
		static ProtocolConfigElement()
		{
			_props = new ConfigurationPropertyCollection();
			_name   = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_handlerType   = new ConfigurationProperty("handlerType", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_protocol = new ConfigurationProperty("protocol", typeof(MessagingProtocols), MessagingProtocols.Unknown, ConfigurationPropertyOptions.IsRequired);

			_props.Add(_handlerType);
			_props.Add(_name);
			_props.Add(_protocol);

		}

		public ProtocolConfigElement(){}

		protected override ConfigurationPropertyCollection Properties
		{
			get { return _props; }
		}

		[ConfigurationProperty("name", IsRequired=true)]
		public string Name
		{
			get { return (string)base[_name]; }
			set { base[_name] = value; }
		}

		[ConfigurationProperty("handlerType", IsRequired=true)]
		public string MessageHandlerType
		{
			get { return (string)base[_handlerType]; }
			set { base[_handlerType] = value; }
		}

		[ConfigurationProperty("protocol", IsRequired = true)]
		public MessagingProtocols Protocol
		{
			get { return (MessagingProtocols)base[_protocol]; }
			set { base[_protocol] = value; }
		}



		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Child elements must arrive as Name, then Protocol, then MessageHandlerType, because
		/// ReadElementString with a name throws when the current element has another name.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			reader.ReadStartElement();
			Name = reader.ReadElementString("Name");
			string p = reader.ReadElementString("Protocol");
			// Only an exact, case-sensitive member name passes: "SMTP" sets SMTP, while "smtp", a
			// number or a comma-separated list leaves Protocol at its current value.
			if (Enum.IsDefined(typeof(MessagingProtocols), p))
			{
				Protocol = (MessagingProtocols)Enum.Parse(typeof(MessagingProtocols), p);
			}
			MessageHandlerType = reader.ReadElementString("MessageHandlerType");
			reader.ReadEndElement();			
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteElementString("Name", Name);
			writer.WriteElementString("Protocol", Protocol.ToString());
			writer.WriteElementString("MessageHandlerType", MessageHandlerType);
		}

		#endregion
	}
}
