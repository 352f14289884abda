/*
 * Defines a named group of messaging addresses that can list addresses directly, refer to them by
 * name, or both. The name, the addresses collection and the addressRefs collection are defined in
 * the static constructor and exposed through Properties. DeserializeElement runs after the
 * framework has parsed the element and rejects a group that names no address at all.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RalmeNex.Configuration
{
	[Serializable]
	[XmlRoot(ElementName = "MessagingGroup")]
	public class MessagingGroupElement : ConfigurationElement, IXmlSerializable
	{
		#region Element properties...

		private static ConfigurationProperty _name;
		private static ConfigurationProperty _addresses;
		private static ConfigurationProperty _addressRefs;
		private static ConfigurationPropertyCollection _props;

		static MessagingGroupElement()
		{
			_props = new ConfigurationPropertyCollection();
			_name = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			// Child collection properties with a null default, filled from nested addresses and
			// addressRefs elements.
			_addresses = new ConfigurationProperty("addresses", typeof(MessagingAddressElements), null, ConfigurationPropertyOptions.None);
			_addressRefs = new ConfigurationProperty("addressRefs", typeof(MessagingAddressRefElements), null, ConfigurationPropertyOptions.None);
			_props.Add(_name);
			_props.Add(_addresses);
			_props.Add(_addressRefs);
		}

		#endregion Element properties...

		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		[ConfigurationProperty("name", IsRequired = true)]
		public string Name
		{
			get { return (string)this[_name]; }
			set { this[_name] = value; }
		}

		[ConfigurationProperty("addresses", IsRequired = false)]
		public MessagingAddressElements Addresses
		{
			get { return (MessagingAddressElements)this[_addresses]; }
			set { this[_addresses] = value; }
		}

		[ConfigurationProperty("addressRefs", IsRequired = false)]
		public MessagingAddressRefElements AddressRefs
		{
			get { return (MessagingAddressRefElements)this[_addressRefs]; }
			set { this[_addressRefs] = value; }
		}

		protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
		{
			base.DeserializeElement(reader, serializeCollectionKey);

		  // Runs after the base call so both collections are already filled; a group with one
		  // address-ref and no addresses passes, while one with neither throws.
		  if (this.Addresses.Count == 0 && this.AddressRefs.Count == 0)
		  {
		    throw new ConfigurationErrorsException("MessagingGroup must contain an address or addressRefs element.");
		  }
		}

		#region IXmlSerializable Members...

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader) { }

		public void WriteXml(XmlWriter writer) { }

		#endregion IXmlSerializable Members...
	}
}
