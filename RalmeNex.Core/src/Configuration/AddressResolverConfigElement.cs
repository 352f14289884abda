/*
 * Describes one resolver entry in configuration: a required name, a required resolver type string
 * and an optional isDefault flag. The three property definitions are built once in the static
 * constructor and handed to the configuration framework through the Properties override. Each
 * public property then reads and writes through those same definitions by way of the base indexer.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Web.Hosting;
using System.Web;

namespace RalmeNex.Configuration
{
	[Serializable]
	[XmlRoot(ElementName = "AddressResolverConfig")]
	public class AddressResolverConfigElement : ConfigurationElement, IXmlSerializable
	{
		#region Element properties...

		private static ConfigurationProperty _name;
		private static ConfigurationProperty _isDefault;
		private static ConfigurationProperty _resolverType;
		private static ConfigurationPropertyCollection _props;

		static AddressResolverConfigElement()
		{
			_props = new ConfigurationPropertyCollection();
			// Marked required, so a resolver entry without a name attribute fails when the
			// configuration loads; the string.Empty default only applies to an element created in
			// code.
			_name = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_isDefault = new ConfigurationProperty("isDefault", typeof(bool), false, ConfigurationPropertyOptions.None);
			_resolverType = new ConfigurationProperty("resolverType", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_props.Add(_resolverType);
			_props.Add(_name);
			_props.Add(_isDefault);
		}

		#endregion Element properties...

		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		[ConfigurationProperty("name", IsRequired = true)]
		public string Name
		{
			get { return (string)this[_name]; }
			set { this[_name] = value; }
		}

		[ConfigurationProperty("isDefault", IsRequired = false)]
		public bool IsDefault
		{
			// Reads false when the attribute is absent, though AddressResolverConfigElements sets
			// it to true when this is the only entry.
			get { return (bool)this[_isDefault]; }
			set { this[_isDefault] = value; }
		}

		[ConfigurationProperty("resolverType", IsRequired = true)]
		public string AddressResolverType
		{
			get { return (string)this[_resolverType]; }
			set { this[_resolverType] = value; }
		}

		#region IXmlSerializable Members...

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader) { }

		public void WriteXml(XmlWriter writer) { }

		#endregion IXmlSerializable Members...
	}
}
