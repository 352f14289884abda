/*
 * Represents a reference to a configured resolver through a single required resolver attribute.
 * The attribute is defined once in the static constructor and reached through the Properties
 * override and the Resolver property, while the IXmlSerializable members return no schema and
 * leave the reader and writer untouched.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RalmeNex.Configuration
{
	[Serializable]
	[XmlRoot(ElementName = "AddressResolverRefConfig")]
	public class AddressResolverRefConfigElement : ConfigurationElement, IXmlSerializable
	{
		#region Element properties...

		private static ConfigurationProperty _resolver;
		private static ConfigurationPropertyCollection _props;

		static AddressResolverRefConfigElement()
		{
			_props = new ConfigurationPropertyCollection();
			// Required, so an element without a resolver attribute is rejected when the
			// configuration loads.
			_resolver = new ConfigurationProperty("resolver", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_props.Add(_resolver);
		}

		#endregion Element properties...

		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		[ConfigurationProperty("resolver", IsRequired = true)]
		public string Resolver
		{
			get { return (string)this[_resolver]; }
			set { this[_resolver] = value; }
		}

		#region IXmlSerializable Members...

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader) { return; }

		public void WriteXml(XmlWriter writer) { return; }

		#endregion IXmlSerializable Members...
	}
}
