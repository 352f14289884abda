namespace RalmeNex.Messaging
{
	using System;
	using System.Text;
	using System.Runtime.Serialization;
	using System.Security;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;
	using System.Reflection;

	using RalmeNex.Logic;

	/// <summary>
	/// Represents the status of a message delivery attempt via a specific
	/// <see cref="RalmeNex.Messaging.MessagingProtocols"/>
	/// </summary>
	[Serializable()]
	[XmlSchemaProvider("GetSchema")]
	public class DeliveryStatus : 
		ISerializable,
		IXmlSerializable
	{
		#region Constructors

		/// <summary>
		/// Constructs an instance of the Delivery Status with the supplied
		/// protocol used to delivery the message, and assumes delivery did not
		/// occur (unless a boolean value is assigned.)
		/// </summary>
		/// <param name="protocol">The protocol used to delivery the message.</param>
		public DeliveryStatus( MessagingProtocols protocol ) : this( protocol, (WhyBool)false ) {}
		
		/// <summary>
		/// Constructs an instance of the Delivery Status with the supplied
		/// protocol used to delivery the message.
		/// </summary>
		/// <param name="protocol">The protocol used to delivery the message.</param>
		/// <param name="delivered"><c>true</c> if the message was delivered,
		/// <c>false</c> when delivery did not occur.</param>
		public DeliveryStatus( MessagingProtocols protocol, WhyBool delivered )
		{
			// Only this constructor rejects Unknown. The parameterless one, used before ReadXml,
			// keeps the field default of Unknown.
			if( protocol == MessagingProtocols.Unknown )
				throw new ArgumentException( string.Format( Resources.ERR_MESSAGING_INVALID_PROTOCOL, protocol ) );

			this._protocol = protocol;
			this._delivered = delivered;
			// This is local time, not UTC. ToBinary and the "O" format both keep the Kind when the
			// value is written out.
			this._stamp = System.DateTime.Now;
			this._hostName = Environment.MachineName;
		}

		/// <summary>
		/// Constructs a default instance of the Delivery Status.
		/// </summary>
		public DeliveryStatus() { }

		/// <summary>
		/// Constructs an instance of the Delivery Status during
		/// deserialization.
		/// </summary>
		/// <param name="info">SerializationInfo</param>
		/// <param name="context">StreamingContext</param>
		public DeliveryStatus( SerializationInfo info, StreamingContext context )
		{
			// The keys "p", "ts" and "hn" must match GetObjectData. Enum.Parse throws on a stored
			// name that MessagingProtocols no longer has, so renaming a member breaks reading
			// older data.
			this._protocol = (MessagingProtocols)Enum.Parse( typeof( MessagingProtocols ), info.GetString( "p" ) );
			this._stamp = System.DateTime.FromBinary( info.GetInt64( "ts" ) );
			this._hostName = info.GetString( "hn" );
			// WhyBool reads its own entries from the same info, so its keys must not clash with
			// "p", "ts" or "hn".
			this._delivered = new WhyBool( info, context );
		}		

		#endregion

		#region Private Members

		private MessagingProtocols _protocol = MessagingProtocols.Unknown;
		private WhyBool _delivered = (WhyBool)false;
		private DateTime _stamp;
		private string _hostName;

		#endregion

		#region Public API

		/// <summary>
		/// Gets the protocol used to deliver the message.
		/// </summary>
		public MessagingProtocols Protocol
		{
			get{ return this._protocol; }
		}

		/// <summary>
		/// Gets a boolean value indicating whether the message was delivered.
		/// </summary>
		public WhyBool Delivered
		{
			get{ return this._delivered; }
		}

		/// <summary>
		/// Gets the timestamp of this delivery event.
		/// </summary>
		public DateTime Timestamp
		{
			get{ return this._stamp; }
		}

		/// <summary>
		/// Gets the hostname where this message request was generated.
		/// </summary>
		public string Hostname
		{
			get { return this._hostName; }
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Populates the interchange information required for suite delivery
		/// of the event's deserialization during reinflation.
		/// </summary>
		/// <param name="info">The serialization information store.</param>
		/// <param name="context">Streaming context, not used.</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue( "p", this._protocol.ToString() );
			info.AddValue( "ts", this._stamp.ToBinary() );
			info.AddValue( "hn", this._hostName );
			// Delivered is added as flat entries in this info, not as one nested value, and is
			// read back the same way in the deserialization constructor.
			this._delivered.GetObjectData( info, context );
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
		/// Enables the <see cref="RalmeNex.Messaging.DeliveryStatus"/> class
		/// to be deserialized from XML.
		/// </summary>
		/// <param name="reader">The <see cref="System.Xml.XmlReader"/> stream from which the object is deserialized.</param>
		public void ReadXml(XmlReader reader) { this.OnReadXml( reader ); }

		/// <summary>
		/// Enables the <see cref="RalmeNex.Messaging.DeliveryStatus"/> class
		/// to be serialized to XML.
		/// </summary>
		/// <param name="writer">The <see cref="System.Xml.XmlWriter"/> stream to which the object is serialized.</param>
		public void WriteXml(XmlWriter writer) { this.OnWriteXml( writer ); }

		/// <summary>
		/// Inheritor support for the XML deserialization method ReadXml</summary>
		/// <param name="reader">System.Xml.XmlReader object.</param>
		protected virtual void OnReadXml( XmlReader reader )
		{
			// GetAttribute returns null for a missing attribute, and Enum.Parse then throws, so
			// "protocol" is required.
			this._protocol = (MessagingProtocols)Enum.Parse( typeof( MessagingProtocols ), reader.GetAttribute( "protocol" ) );
			// A missing or unparsable stamp leaves DateTime.MinValue, because TryParse sets its
			// out value on failure. A stamp with an offset is converted to local time.
			if( !System.DateTime.TryParse( reader.GetAttribute( "stamp" ), out this._stamp ) )
			{
			}
			this._hostName = reader.GetAttribute( "hostname" );

			// All attributes are read first, because ReadStartElement moves the reader past the
			// start tag and its attributes.
			reader.ReadStartElement();
			this._delivered = new WhyBool();
			this._delivered.ReadXml( reader );
			reader.ReadEndElement();
			// The first call closes the Delivered element and the second closes this object's own
			// element. That leaves the reader on the next sibling, which the list reader relies
			// on.
			reader.ReadEndElement();
		}

		/// <summary>
		/// Inheritor support for an XML method to write output as XML.
		/// </summary>
		/// <param name="writer"></param>
		protected virtual void OnWriteXml( XmlWriter writer )
		{
			writer.WriteAttributeString( "protocol", this._protocol.ToString() );
			// The "O" round-trip format keeps full tick precision and the offset for TryParse in
			// OnReadXml.
			writer.WriteAttributeString( "stamp", this._stamp.ToString( "O" ) );
			writer.WriteAttributeString( "hostname", this._hostName );

			// The caller writes this object's outer element, so only attributes and one Delivered
			// child are written here.
			writer.WriteStartElement( "Delivered" );
			this._delivered.WriteXml( writer );
			writer.WriteEndElement();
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

			// This method is static, so the declaring type is always DeliveryStatus, even when it
			// is called through a derived class.
			Type type = MethodInfo.GetCurrentMethod().DeclaringType;
			XmlSchema s = Utilities.SchemaHelpers.GetSchema( type.Assembly, Constants.FrameworkCoreNS + ".Core.xsd", ref schemaSet );
			// The complex type is found by class name, so renaming the class needs a matching type
			// in the Core.xsd schema.
			XmlSchemaComplexType ct = Utilities.SchemaHelpers.GetComplexType( s, type.Name );

			schemaSet.Add( s ); 

			return ct;
		}

		#endregion



	}
}
