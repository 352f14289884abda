/*
 * Configuration element that ties a protocol name to the addresses used with it: an optional
 * sender or sender reference, recipient addresses, recipient and group references, and a resolver
 * name. Values live in a static property bag shared by the type. The protocol and address parts
 * can also travel as plain XML through ReadXml and WriteXml. All of them, resolver included, can
 * travel through binary serialization via GetObjectData and the protected constructor. WriteXml
 * wraps each part in a named container and ReadXml consumes them in the same order, so a change to
 * one side needs the same change to the other.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Configuration
{
	[Serializable]
    [XmlRoot(ElementName = "ProtocolRefConfig")]
	public class ProtocolRefConfigElement : ConfigurationElement, IXmlSerializable, ISerializable
	{
		private static ConfigurationProperty _protocolRef;
		private static ConfigurationProperty _recipients;
		private static ConfigurationProperty _sender;
		private static ConfigurationProperty _senderRef;
		private static ConfigurationProperty _recipientRefs;
		private static ConfigurationProperty _recipientGrpRefs;
        private static ConfigurationProperty _resolverRef;
		private static ConfigurationPropertyCollection _props;



		/// <summary>
		/// Only protocol is required; the address parts default to null and the resolver to an
		/// empty string.
		/// </summary>
		static ProtocolRefConfigElement()
		{
			_props = new ConfigurationPropertyCollection();
			_protocolRef	= new ConfigurationProperty("protocol", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_recipients = new ConfigurationProperty("recipients", typeof(MessagingAddressElements), null, ConfigurationPropertyOptions.None);
			_sender		= new ConfigurationProperty("sender", typeof(MessagingAddressElement), null , ConfigurationPropertyOptions.None);
			_senderRef	= new ConfigurationProperty("senderRef", typeof(MessagingAddressRefElement), null , ConfigurationPropertyOptions.None);
			
			_recipientRefs	= new ConfigurationProperty("recipientRefs", typeof(MessagingAddressRefElements), null, ConfigurationPropertyOptions.None);
			_recipientGrpRefs	= new ConfigurationProperty("recipientGrpRefs", typeof(MessagingGroupRefElements), null , ConfigurationPropertyOptions.None);
            _resolverRef = new ConfigurationProperty("resolver", typeof(string), string.Empty, ConfigurationPropertyOptions.None);


			_props.Add(_protocolRef);
			_props.Add(_recipients);
			_props.Add(_sender);
			_props.Add(_senderRef);
			_props.Add(_recipientRefs);
			_props.Add(_recipientGrpRefs);
            _props.Add(_resolverRef);
		}
	
		
		public ProtocolRefConfigElement(){}

		
		/// <summary>
		/// Deserialization constructor whose keys must match those written by GetObjectData
		/// exactly, e.g. "pname" for Protocol and "resolverref" for ResolverRef.
		/// </summary>
		protected ProtocolRefConfigElement(SerializationInfo info, StreamingContext context)
		{
			Protocol = info.GetString("pname");
			Sender = (MessagingAddressElement)info.GetValue("sender", typeof(MessagingAddressElement));
			Recipients	= (MessagingAddressElements)info.GetValue("recips", typeof(MessagingAddressElements));
			SenderRef	= (MessagingAddressRefElement)info.GetValue("senderref", typeof(MessagingAddressRefElement));
			RecipientRefs = (MessagingAddressRefElements)info.GetValue("reciprefs", typeof(MessagingAddressRefElements));
			RecipientGroupRefs = (MessagingGroupRefElements)info.GetValue("recipgrprefs", typeof(MessagingGroupRefElements));
            ResolverRef = info.GetString("resolverref");
		}
		

		/// <summary>
		/// Returning the static collection makes these seven keys the element's whole set of
		/// properties for the configuration system.
		/// </summary>
		protected override ConfigurationPropertyCollection Properties
		{
			get { return _props; }
		}

		[ConfigurationProperty("protocol", IsRequired=true)]
		public string Protocol
		{
			get { return (string)base[_protocolRef]; }
			set { base[_protocolRef] = value; }
		} 

		[ConfigurationProperty("recipients", IsRequired=false)]
		public MessagingAddressElements Recipients
		{
			get { return (MessagingAddressElements)base[_recipients]; }
			set { base[_recipients] = value; }
		}

		[ConfigurationProperty("sender", IsRequired=false)]
		public MessagingAddressElement Sender
		{
			get { return (MessagingAddressElement)base[_sender]; }
			set { base[_sender] = value; }
		}

		[ConfigurationProperty("senderRef", IsRequired=false)]
		public MessagingAddressRefElement SenderRef 
		{
			get { return (MessagingAddressRefElement)base[_senderRef]; }
			set { base[_senderRef] = value; }
		}

		[ConfigurationProperty("recipientRefs", IsRequired=false)]
		public MessagingAddressRefElements RecipientRefs
		{
			get { return (MessagingAddressRefElements)base[_recipientRefs]; }
			set { base[_recipientRefs] = value; }
		}

		[ConfigurationProperty("recipientGrpRefs", IsRequired=false)]
		public MessagingGroupRefElements RecipientGroupRefs
		{
			get { return (MessagingGroupRefElements)base[_recipientGrpRefs]; }
			set { base[_recipientGrpRefs] = value; }
		}

        [ConfigurationProperty("resolver", IsRequired = false)]
        public string ResolverRef
        {
            get { return (string)base[_resolverRef]; }
            set { base[_resolverRef] = value; }
        }


		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

        /// <summary>
        /// Expected layout, in order: Protocol, the sender, Recipients, the sender reference,
        /// RecipientRefs, RecipientGrpRefs, then the root end tag; each step below consumes its
        /// part strictly in this sequence.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.ReadStartElement();
            Protocol = reader.ReadElementString("Protocol");

            MessagingAddressElement sender = new MessagingAddressElement();
            sender.ReadXml(reader);
            Sender = sender;

            // IsEmptyElement must be read before ReadStartElement, because an empty <Recipients />
            // is consumed whole and has no end tag, so ReadEndElement runs only for a non-empty
            // container.
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (!empty)
            {
                // Reads consecutive <Recipient> entries and stores each in Recipients under its
                // Name; the variable sender is reused here only as a scratch element.
                while ((reader.Name == "Recipient") && (reader.NodeType != System.Xml.XmlNodeType.EndElement))
                {
                    sender = new MessagingAddressElement();
                    sender.ReadXml(reader);
                    Recipients[sender.Name] = sender;
                }
                reader.ReadEndElement();
            }

            MessagingAddressRefElement senderRef = new MessagingAddressRefElement();
            senderRef.ReadXml(reader);
            SenderRef = senderRef;

            empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (!empty)
            {
                // Stops at an end element such as </RecipientRefs> or at any node named
                // RecipientRefs, reading each child as a MessagingAddressRefElement keyed by its
                // Name.
                while (reader.Name != "RecipientRefs"  && (reader.NodeType != System.Xml.XmlNodeType.EndElement))
                {
                    senderRef = new MessagingAddressRefElement();
                    senderRef.ReadXml(reader);
                    RecipientRefs[senderRef.Name] = senderRef;
                }
                reader.ReadEndElement();
            }

            // Group references follow the same empty-check pattern and are keyed into
            // RecipientGroupRefs by each group reference's Name.
            empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (!empty)
            {
                MessagingGroupRefElement grpRef = null;
                while (reader.Name != "RecipientGrpRefs" && (reader.NodeType != System.Xml.XmlNodeType.EndElement))
                {
                    grpRef = new MessagingGroupRefElement();
                    grpRef.ReadXml(reader);
                    RecipientGroupRefs[grpRef.Name] = grpRef;
                }
                reader.ReadEndElement();
            }
            // Closes the root element opened by the first ReadStartElement.
            reader.ReadEndElement();
        }

		/// <summary>
		/// Writes the parts in the order ReadXml expects, and a collection with no entries ends as
		/// an empty tag such as &lt;Recipients /&gt;, which ReadXml detects through IsEmptyElement.
		/// Sender, SenderRef and the three collections are all dereferenced, so each must be
		/// non-null here.
		/// </summary>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteElementString("Protocol", Protocol);

			writer.WriteStartElement("Sender");
			Sender.WriteXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("Recipients");
			foreach (MessagingAddressElement rec in Recipients)
			{
				writer.WriteStartElement("Recipient");
				rec.WriteXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("SenderRef");
			SenderRef.WriteXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("RecipientRefs");
			foreach (MessagingAddressRefElement ref2 in RecipientRefs)
			{
				writer.WriteStartElement("RecipientRef");
				ref2.WriteXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("RecipientGrpRefs");
			foreach (MessagingGroupRefElement ref3 in RecipientGroupRefs)
			{
				writer.WriteStartElement("RecipientGrpRef");
				ref3.WriteXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Writes every property, resolver included, under the keys the protected constructor reads
		/// back; each collection is stored as a single object of its declared type.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("pname", Protocol);
			info.AddValue("sender", Sender, typeof(MessagingAddressElement));
			info.AddValue("recips", Recipients, typeof(MessagingAddressElements));
			info.AddValue("senderref", SenderRef, typeof(MessagingAddressRefElement));
			info.AddValue("reciprefs", RecipientRefs, typeof(MessagingAddressRefElements));
			info.AddValue("recipgrprefs", RecipientGroupRefs, typeof(MessagingGroupRefElements));
            info.AddValue("resolverref", ResolverRef);
		}

		#endregion
	}
}
