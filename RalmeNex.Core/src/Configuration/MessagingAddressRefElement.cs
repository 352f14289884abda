/*
 * Names an address, with an optional resolver attribute that points at a resolver by name. Both
 * values live in the configuration property bag defined by the static constructor and are also
 * carried through XML serialization and runtime serialization. GetObjectData and the protected
 * constructor share the keys name and resolverref, so changing one side requires changing the
 * other.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace RalmeNex.Configuration
{
	[Serializable]
	public class MessagingAddressRefElement : ConfigurationElement, IXmlSerializable, ISerializable
	{
		#region Element properties...

		private static ConfigurationProperty _name;
		private static ConfigurationProperty _resolverRef;
		private static ConfigurationPropertyCollection _props;

		static MessagingAddressRefElement()
		{
			_props = new ConfigurationPropertyCollection();
			_name = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_resolverRef = new ConfigurationProperty("resolver", typeof(string), string.Empty, ConfigurationPropertyOptions.None);
			_props.Add(_name);
			_props.Add(_resolverRef);
		}

		#endregion Element properties...

		public MessagingAddressRefElement() : base() { }

		/// <summary>
		/// Rebuilds the element from the info written by GetObjectData, assigning through the
		/// public properties so the values land in the configuration property bag.
		/// </summary>
		protected MessagingAddressRefElement(SerializationInfo info, StreamingContext context)
		{
			this.Name = info.GetString("name");
			this.ResolverRef = info.GetString("resolverref");
		}

		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		#region Element properties...

		[ConfigurationProperty("name", IsRequired = true)]
		public string Name
		{
			get { return (string)this[_name]; }
			set { this[_name] = value; }
		}

		[ConfigurationProperty("resolver", IsRequired = false)]
		public string ResolverRef
		{
			get { return (string)this[_resolverRef]; }
			set { this[_resolverRef] = value; }
		}

		#endregion Element properties...

		#region IXmlSerializable Members...

		public XmlSchema GetSchema() { return null; }

		/// <summary>
		/// Expects a wrapper element that holds Name and then ResolverRef in that order;
		/// ReadElementString fails if either is missing or out of order.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			reader.ReadStartElement();
			this.Name = reader.ReadElementString("Name");
			this.ResolverRef = reader.ReadElementString("ResolverRef");
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			// Writes only the two child elements; the enclosing element is left to the caller.
			writer.WriteElementString("Name", this.Name);
			writer.WriteElementString("ResolverRef", this.ResolverRef);
		}

		#endregion IXmlSerializable Members...

		/// <summary>
		/// Keys written here must match those the protected constructor reads.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("name", this.Name);
			info.AddValue("resolverref", this.ResolverRef);
		}
	}
}
