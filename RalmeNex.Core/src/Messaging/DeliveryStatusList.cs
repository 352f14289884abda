namespace RalmeNex.Messaging
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;
	using System.Reflection;
	
	using RalmeNex.Logic;

	/// <summary>
	/// Represents a strongly-typed list of <see cref="RalmeNex.Messaging.DeliveryStatus"/>
	/// objects
	/// </summary>
	/// <remarks>
	/// This collection can serialize in multiple ways
	/// ISerializable interface provides binary serialization of the collection
	/// IXmlSerializable interface provides XML serialization of the collection
	/// </remarks>
	[Serializable()]
	[XmlSchemaProvider("GetSchema")]
	public class DeliveryStatusList : 
		List<DeliveryStatus>, 
		ISerializable,
		IXmlSerializable
	{
		#region Constructors

		/// <summary>
		/// Constructs an instance of the collection with a default capacity
		/// of zero.
		/// </summary>
		public DeliveryStatusList() 
			: base() { }

		/// <summary>
		/// Constructs an instance of the collection with the supplied capacity.
		/// </summary>
		/// <param name="capacity">The initial capacity of the collection.</param>
		public DeliveryStatusList(int capacity) 
			: base(capacity) { }

		/// <summary>
		/// Adds the contents of the supplied enumerable to the collection.
		/// </summary>
		/// <param name="list">The list of DeliveryStatus entries to add to 
		/// the collection upon construction.</param>
		public DeliveryStatusList(IEnumerable<DeliveryStatus> list) 
			: base(list) { }

		/// <summary>
		/// Constructs an instance of the collection and deserializes
		/// the collection from the supplied serialization data
		/// </summary>
		/// <param name="info">The serialization information to extract
		/// the list data from.</param>
		/// <param name="context">Streaming context, not used.</param>
		public DeliveryStatusList(SerializationInfo info, StreamingContext context)
		{
			// The keys must match GetObjectData. For example, three entries are stored as dsc=3
			// plus ds0, ds1 and ds2.
			int count = info.GetInt32( "dsc" );
			for( int i = 0; i < count; i++ )
			{
				// A missing "dsN" key throws, so the count and the item keys must stay consistent.
				this.Add( (DeliveryStatus)info.GetValue( string.Format( "ds{0}", i ), typeof( DeliveryStatus) ) );
			}
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Populates the interchange information required for the future
		/// reconstruction of the message data.
		/// </summary>
		/// <param name="info">The serialization information store.</param>
		/// <param name="context">Streaming context, not used.</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Each entry is added as an object, so its own GetObjectData writes it.
			info.AddValue( "dsc", this.Count );
			
			for( int i = 0; i < this.Count; i++ )
			{
				info.AddValue( string.Format( "ds{0}", i ), this[i] );
			}
		}

		#endregion

		#region IXmlSerializable Support Members

		/// <summary>
		/// Generates an object from its XML representation.
		/// </summary>
		/// <remarks>
		/// This method is reserved and should not be used. When
		/// implementing the <see cref="T:System.Xml.Serialization.IXmlSerializable"/>
		/// interface, you should return null (Nothing in Visual Basic) from 
		/// this method, and instead, if specifying a custom schema is required, 
		/// apply the <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/> 
		/// to the class.
		/// </remarks>
		/// <returns>
		/// A null reference.
		/// </returns>
		public XmlSchema GetSchema() { return null; }

		/// <summary>
		/// Enables the <see cref="RalmeNex.Messaging.DeliveryStatusList"/> class
		/// to be deserialized from XML.
		/// </summary>
		/// <param name="reader">The <see cref="System.Xml.XmlReader"/> stream from which the object is deserialized.</param>
		public void ReadXml(XmlReader reader) { this.OnReadXml( reader ); }

		/// <summary>
		/// Enables the <see cref="RalmeNex.Messaging.DeliveryStatusList"/> class
		/// to be serialized to XML.
		/// </summary>
		/// <param name="writer">The <see cref="System.Xml.XmlWriter"/> stream to which the object is serialized.</param>
		public void WriteXml(XmlWriter writer) { this.OnWriteXml( writer ); }

		/// <summary>
		/// Inheritor support for the XML deserialization method ReadXml</summary>
		/// <param name="reader">System.Xml.XmlReader object.</param>
		protected virtual void OnReadXml( XmlReader reader )
		{
			// This has to be read before ReadStartElement. A self-closing list element has no end
			// tag to consume afterwards.
			bool isEmpty = reader.IsEmptyElement;

			reader.ReadStartElement();
			if( !isEmpty )
			{
				DeliveryStatus st = null;
				
				// Each DeliveryStatus.ReadXml consumes its whole element, leaving the reader on
				// the next entry or on the list's end tag. Child element names are not checked.
				while( reader.NodeType != XmlNodeType.EndElement )
				{
					st = new DeliveryStatus();
					st.ReadXml( reader );
					this.Add( st );
				}

				// Only a non-empty element has an end tag left to consume.
				reader.ReadEndElement();
			}
		}

		/// <summary>
		/// Inheritor support for an XML method to write output as XML.
		/// </summary>
		/// <param name="writer"></param>
		protected virtual void OnWriteXml( XmlWriter writer )
		{
			foreach( DeliveryStatus st in this )
			{
				// DeliveryStatus writes only its attributes and children, so the wrapping element
				// is added here. No wrapper is written for the list itself.
				writer.WriteStartElement( "DeliveryStatus" );
				st.WriteXml( writer );
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Inheritor support for the WriteSchema method.
		/// </summary>
		/// <param name="schemaSet">The XmlSchemaSet to add the schema for this interface to.</param>
		/// <returns>An XmlSchemaComplexType instance representing the schema of this type.</returns>
		public static XmlSchemaComplexType GetSchema( XmlSchemaSet schemaSet )
		{
			if( schemaSet == null )
				throw new ArgumentNullException("schemaSet");

			// The declaring type is always DeliveryStatusList, whose class name selects the schema
			// complex type.
			Type type = MethodInfo.GetCurrentMethod().DeclaringType;
			XmlSchema s = Utilities.SchemaHelpers.GetSchema( type.Assembly, Constants.FrameworkCoreNS + ".Core.xsd", ref schemaSet );
			XmlSchemaComplexType ct = Utilities.SchemaHelpers.GetComplexType( s, type.Name );

			schemaSet.Add( s ); 

			return ct;
		}

		#endregion
	}
}
