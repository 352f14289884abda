namespace RalmeNex.Messaging
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;
	using System.Runtime.Serialization;
	using System.Reflection;
	using System.Security;

	using log4net;

	/// <summary>
	/// Represents a message to be sent or received across multiple Transports.
	/// </summary>
	[Serializable()]
	[XmlSchemaProvider("GetSchema")]
	public class Message : 
		ISerializable,
		IXmlSerializable
	{
		#region Constructors

		/// <summary>
		/// Constructs an instance of a queueable message to be sent by the system.
		/// </summary>
		/// <param name="queue">The queue this message will be placed into for final delivery.</param>
		/// <param name="type">The type of message generated.</param>
		/// <param name="subject">The subject of the message.</param>
		/// <param name="body">The body of the message.</param>
		/// <param name="initiatingProcess">The Name of the process which initiated the request.</param>
		/// <param name="initiatingUser">The User responsible for the request.</param>
		public Message( 
			string queue, 
			MessageType type,
			string subject,
			string body,
			string initiatingProcess,
			string initiatingUser ) : this()
		{
			this._queue = queue;
			this._type = type;
			this._subject = subject;
			this._body = body;
			this._initiatingProcess = initiatingProcess;
			this._initiatingUser = initiatingUser;
		}

		/// <summary>
		/// Constructs a default instance of the Message with a new identifier,
		/// the current host name and the current creation date.
		/// </summary>
		public Message()
		{
			this._id = Guid.NewGuid();
			this._hostName = Environment.MachineName;
			this._creationDate = DateTime.Now;
			this._statii = new DeliveryStatusList();
			this._attachmentNames = new List<string>();
		}

		/// <summary>
		/// Constructs an instance of the Message used when deserializing.
		/// </summary>
		/// <param name="info">The serialization info.</param>
		/// <param name="context">Serialization Context.</param>
		protected Message( SerializationInfo info, StreamingContext context )
		{
			int count = info.GetInt32("c");
			byte[] bytes = new byte[count];
			for( int i = 0; i < count; i++ )
			{
				bytes[i] = info.GetByte( string.Format( "i{0}", i ) );
			}
			this._id = new Guid( bytes );
			this._queue = info.GetString( "q" );
			this._type = (MessageType)info.GetInt32( "m" );
			this._subject = info.GetString( "s" );
			this._body = info.GetString( "b" );
			this._initiatingProcess = info.GetString( "ip" );
			this._initiatingUser = info.GetString( "iu" );
			this._hostName = info.GetString( "hn" );
			this._creationDate = info.GetDateTime( "cd" );

			this._attachmentNames = new List<string>();
			count = info.GetInt32( "attcnt" );
			for( int i = 0; i < count; i++ )
			{
				this._attachmentNames.Add( info.GetString( string.Format( "att-{0}", i ) ) );
			}
			
			count = info.GetInt32( "pbc" );
			if( count > 0 )
			{
				this._propertyBag = new Dictionary<string,object>();
				string key = null;
				Type t = null;

				for( int i = 0; i < count; i++ )
				{
					key = info.GetString( string.Format( "pbk{0}", i ) );
					t = (Type)info.GetValue( string.Format( "pbt{0}", i ), typeof( Type ) );
					this._propertyBag.Add( key, info.GetValue( string.Format("pbv{0}", i ), t ) );
				}
				
			}
			this._statii = new DeliveryStatusList( info, context );			
		}

		#endregion

		#region Private Members

		private static ILog _log = LogManager.GetLogger( typeof( Message ) );
		private Guid _id;
		private string _queue = string.Empty;
		private string _initiatingProcess;
		private string _initiatingUser;
		private MessageType _type;
		private string _subject;
		private string _body;
		private DeliveryStatusList _statii = null;
		private string _hostName;
		private DateTime _creationDate;
		private List<string> _attachmentNames;
		private Dictionary<string, object> _propertyBag = null;

		#endregion

		#region Public API

		/// <summary>
		/// Gets the unique identifier for this message.
		/// </summary>
		public Guid Id
		{
			get{ return this._id; }
		}

		/// <summary>
		/// Gets the message queue where delivery should occur.
		/// </summary>
		public string Queue
		{
			get{ return this._queue; }
			protected set{ this._queue = value; }
		}

		/// <summary>
		/// Gets the type of message this class represents.
		/// </summary>
		public MessageType Type
		{
			get{ return this._type; }
			protected set{ this._type = value; }
		}

		/// <summary>
		/// Gets the subject of the message.
		/// </summary>
		public string Subject
		{
			get{ return this._subject; }
			protected set{ this._subject = value; }
		}

		/// <summary>
		/// Gets the body of the message.
		/// </summary>
		public string Body
		{
			get{ return this._body; }
			protected set{ this._body = value; }
		}

		/// <summary>
		/// Gets the body of the message with the content type set for the contents to
		/// be treated as HTML.
		/// </summary>
		public string BodyAsHTML
		{
			get
			{
				string body;
				
				if( Utilities.IsNullOrEmpty( this._body ) )
				{
				  body = null;
				}
				else
				{
					//Replace all spaces with an HTML non-breaking space to maintain
					//	context of SPACE characters as provided by the caller.
					body = this._body.Replace( " ", "&nbsp;" );

					body = string.Format( 
					  "<html><head><title>{0}</title></head><body>{1}</body></html>",
					  this._subject,
					  body.Replace( "\n", "<br/>" ) );
				}

				return body;
			}
		}

		/// <summary>
		/// Gets the process which initiated the request.
		/// </summary>
		public string InitiatingProcess
		{
			get{ return this._initiatingProcess; }
			protected set{ this._initiatingProcess = value; }
		}

		/// <summary>
		/// Gets the user who initiated the request.
		/// </summary>
		public string InitiatingUser
		{
			get{ return this._initiatingUser; }
			protected set{ this._initiatingUser = value; }
		}

		/// <summary>
		/// Gets a collection of <see cref="RalmeNex.Messaging.DeliveryStatus"/> entries
		/// indicating where the message was delivered to.
		/// </summary>
		public List<DeliveryStatus> DeliveryHistory
		{
			get{ return this._statii; }
		}

		/// <summary>
		/// Gets the Audit ID for this message
		/// </summary>
		public string AuditID
		{
			get
			{ 
				return string.Format( 
				  "{0}.{1}.{2}", 
				  this._hostName,
				  ProcessIdentity.Name,
				  this._id.ToString() );
			}
		}

		/// <summary>
		/// Gets the hostname where this message request was generated.
		/// </summary>
		public string Hostname
		{
			get { return this._hostName; }
		}

		/// <summary>
		/// Gets text representation of the message including AuditID and PID
		/// </summary>
		public string Text
		{
			get
			{
				return string.Format("{0}{1}{1}{2}", this._body, Environment.NewLine, this.AuditID);
			}
		}

		/// <summary>
		/// Gets the names of the attachments linked to this message.
		/// </summary>
		public List<string> AttachmentNames
		{
			get{ return this._attachmentNames; }
		}

		/// <summary>
		/// Adds the attachment names to the current collection.
		/// </summary>
		/// <param name="attachmentNames"></param>
		public void AddAttachmentNames( IEnumerable<string> attachmentNames )
		{
			if( attachmentNames != null )
			{
				foreach( string file in attachmentNames )
				{
					this._attachmentNames.Add( file );
				}
			}
		}

		/// <summary>
		/// Adds the supplied property to the message.
		/// </summary>
		/// <param name="propertyName">The name of the property
		/// to be added to the message (must not already exist.)</param>
		/// <param name="data">The property data.</param>
		public void AddProperty( string propertyName, object data )
		{
			if( this._propertyBag == null )
				this._propertyBag = new Dictionary< string, object >();

			if( this._propertyBag.ContainsKey( propertyName ) )
				throw new ArgumentException( string.Format( Resources.ERR_MESSAGING_PROPERTY_EXISTS, propertyName ) );

			this._propertyBag.Add( propertyName, data );
		}

		/// <summary>
		/// Retrieves the property, if it exists, otherwise null.
		/// </summary>
		/// <param name="propertyName">The name of the property
		/// to retrieve.</param>
		/// <returns>The property data.</returns>
		public object GetProperty( string propertyName )
		{
			if( this._propertyBag == null )
				return null;
			else if( this._propertyBag.ContainsKey( propertyName ) )
			{
				return this._propertyBag[ propertyName ];
			}
			else
				return null;
		}

		/// <summary>
		/// Provides the history entries for the specific protocol.
		/// </summary>
		/// <param name="protocol">The protocol of the history entries.</param>
		/// <returns>The delivery history entries for the specified protocol.</returns>
		public List<DeliveryStatus> GetHistoryByProtocol( MessagingProtocols protocol )
		{
			List<DeliveryStatus> stats = this._statii.FindAll(
				delegate( DeliveryStatus entry )
				{
					return entry.Protocol == protocol;
				} );

			stats.Sort( 
				delegate( DeliveryStatus lhs, DeliveryStatus rhs )
				{
					if( lhs.Timestamp < rhs.Timestamp )
						return -1;
					else if( lhs.Timestamp > rhs.Timestamp )
						return 1;
					else
						return 0;
				} );

			return stats;
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Populates the interchange information required for suite session
		/// reconstruction during deserialization.
		/// </summary>
		/// <param name="info">The serialization info.</param>
		/// <param name="context">Serialization Context.</param>
		public void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			byte[] bytes = this._id.ToByteArray();
			info.AddValue( "c", bytes.Length );
			for( int i = 0; i < bytes.Length; i++ )
			{
				info.AddValue( string.Format( "i{0}", i ), bytes[ i ] );
			}
			info.AddValue( "q", this._queue );
			info.AddValue( "m", (int)this._type );
			info.AddValue( "s", this._subject );
			info.AddValue( "b", this._body );
			info.AddValue( "ip", this._initiatingProcess );
			info.AddValue( "iu", this._initiatingUser );
			info.AddValue( "hn", this._hostName );
			info.AddValue( "cd", this._creationDate );

			//Only Add the attachment names that are serializable
			//currently just strings
			info.AddValue( "attcnt", this._attachmentNames.Count );
			int count = 0;
			foreach( string s in this._attachmentNames )
			{
				info.AddValue( string.Format( "att-{0}", count++ ), s );
			}
			
			//Only Add the properties that are serializable.
			object obj = null;
			Dictionary< string, object > props = new Dictionary< string, object >(); 
			
			if( this._propertyBag != null )
			{
				foreach( string key in this._propertyBag.Keys )
				{
					obj = this._propertyBag[ key ];

					if( obj != null && IsSerializableType( obj.GetType() ) )
					{
						props.Add( key, obj );
					}
				}
			}

			count = 0;
			info.AddValue( "pbc", props.Keys.Count );
			foreach( string key in props.Keys )
			{
				obj = props[ key ];
				info.AddValue( string.Format( "pbk{0}", count ), key );
				info.AddValue( string.Format( "pbt{0}", count ), obj.GetType() );
				info.AddValue( string.Format( "pbv{0}", count ), obj );
				count++;
			}
			this._statii.GetObjectData( info, context );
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
		/// Enables the <see cref="RalmeNex.Messaging.Message"/> class
		/// to be deserialized from XML.
		/// </summary>
		/// <param name="reader">The <see cref="System.Xml.XmlReader"/> stream from which the object is deserialized.</param>
		public void ReadXml(XmlReader reader) { this.OnReadXml( reader ); }

		/// <summary>
		/// Enables the <see cref="RalmeNex.Messaging.Message"/> class
		/// to be serialized to XML.
		/// </summary>
		/// <param name="writer">The <see cref="System.Xml.XmlWriter"/> stream to which the object is serialized.</param>
		public void WriteXml(XmlWriter writer) { this.OnWriteXml( writer ); }

		/// <summary>
		/// Inheritor support for the XML deserialization method ReadXml</summary>
		/// <param name="reader">System.Xml.XmlReader object.</param>
		protected virtual void OnReadXml( XmlReader reader )
		{
			this._id = new Guid( reader.GetAttribute( "id" ) );
			DateTime.TryParse( reader.GetAttribute( "creationDate" ), out this._creationDate );
			this._queue = reader.GetAttribute( "queue" );
			this._type = (MessageType)Enum.Parse( typeof( MessageType ), reader.GetAttribute( "type" ) );
			this._subject = reader.GetAttribute( "subject" );
			this._initiatingUser = reader.GetAttribute( "initiatingUser" );
			this._initiatingProcess = reader.GetAttribute( "initiatingProcess" );
			this._hostName = reader.GetAttribute( "hostname" );

			//Depending on inheritor order, the Attachments section may be skipped. If that's the case we need here to
			//	read the node - otherwise the Attachments will fail to load and the node tree will be wrong!
			//
			//This is required to support inheritors of this class possibly having a different order on the message properties
			//specified above - as the order doesn't really have anything to do with the seriailzation process below
			//
			//The trick is if we have attachments and it was already specified, then the below read should not occur - hence
			//	the member check here to see which 'route' we should take.
			reader.Read();
			bool isEmpty = reader.IsEmptyElement;
			if( reader.Name == "Attachments" )
			{
				reader.ReadStartElement();
				if( !isEmpty )
				{
					while( reader.NodeType != XmlNodeType.EndElement )
					{
						this._attachmentNames.Add( reader.ReadElementString( "Attachment" ) );
					}

					reader.ReadEndElement();
				}
			}
			this._body = reader.ReadElementString( "Body" );

			if( !reader.IsEmptyElement )
			{
				this._propertyBag = new Dictionary< string, object >();
				string key = null;
				string typeStr = null;
				Type type = null;
				XmlSerializer ser = null;
				
				reader.ReadStartElement();
				while( reader.NodeType != XmlNodeType.EndElement )
				{
					key = reader.GetAttribute( "key" );
					typeStr = reader.GetAttribute( "type" );
					type = System.Type.GetType( typeStr );

					if( !IsSerializableType( type ) )
						throw new SerializationException( string.Format( "The property {0} is of type {1} which is not serializable.", key, typeStr ) );

					reader.ReadStartElement();

					ser = new XmlSerializer( type );
					this._propertyBag.Add( key, ser.Deserialize( reader ) );
					
					reader.ReadEndElement();
				}
				reader.ReadEndElement();
			}
			else
			{
				reader.ReadStartElement();
			}

			this._statii = new DeliveryStatusList();
			this._statii.ReadXml( reader );
		}

		/// <summary>
		/// Inheritor support for an XML method to write output as XML.
		/// </summary>
		/// <param name="writer"></param>
		protected virtual void OnWriteXml( XmlWriter writer )
		{
			writer.WriteAttributeString( "id", this._id.ToString() );
			writer.WriteAttributeString( "creationDate", this._creationDate.ToString( "o" ) );
			writer.WriteAttributeString( "queue", this._queue );
			writer.WriteAttributeString( "type", this._type.ToString() );
			writer.WriteAttributeString( "subject", this._subject );
			writer.WriteAttributeString( "initiatingUser", this._initiatingUser );
			writer.WriteAttributeString( "initiatingProcess", this._initiatingProcess );
			writer.WriteAttributeString( "hostname", this._hostName );

			writer.WriteStartElement( "Attachments" );
			foreach( string file in this._attachmentNames )
			{
				writer.WriteElementString( "Attachment", file );
			}
			writer.WriteEndElement();

			writer.WriteElementString( "Body", this._body );

			writer.WriteStartElement( "PropertyBag" );

			if( this._propertyBag != null )
			{
				object propertyValue = null;
				Type t = null;
				XmlSerializer ser;
				
				foreach( string key in this._propertyBag.Keys )
				{
					propertyValue = this._propertyBag[ key ];
					if( propertyValue == null )
						continue;

					t = propertyValue.GetType();
					ser = null;
					try
					{
						//Only serialize properties that are serializable and that the XmlSerializer supports.
						if( IsSerializableType( t ) ) ser = new XmlSerializer( t );
					}
					catch( InvalidOperationException ) { }
					catch( NotSupportedException ) { }

					if( ser != null )
					{
						writer.WriteStartElement( "Property" );
						writer.WriteAttributeString( "key", key );
						writer.WriteAttributeString( "type", t.AssemblyQualifiedName );
						ser.Serialize( writer, propertyValue );
						writer.WriteEndElement();
					}
					else
					{
						//If we cannot handle it, don't throw an exception, just log the unwriteable contents.
						_log.DebugFormat( "The property {0} is of type {1} and not serializable; it cannot be persisted with the message.", key, t.FullName );
					}
				}
			}

			writer.WriteEndElement();

			writer.WriteStartElement( "DeliveryHistory" );
			this._statii.WriteXml( writer );
			writer.WriteEndElement();
		}

		/// <summary>
		/// Determines whether the type, its element type and its generic arguments
		/// are all marked as serializable.
		/// </summary>
		/// <param name="type">The type to check.</param>
		/// <returns><c>true</c> when the type may be persisted with the message.</returns>
		private static bool IsSerializableType( Type type )
		{
			if( type == null || !type.IsSerializable )
				return false;

			if( type.HasElementType && !IsSerializableType( type.GetElementType() ) )
				return false;

			foreach( Type arg in type.GetGenericArguments() )
			{
				if( !IsSerializableType( arg ) )
					return false;
			}

			return true;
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

			Type type = MethodInfo.GetCurrentMethod().DeclaringType;
			XmlSchema s = Utilities.SchemaHelpers.GetSchema( type.Assembly, Constants.FrameworkCoreNS + ".Core.xsd", ref schemaSet );
			XmlSchemaComplexType ct = Utilities.SchemaHelpers.GetComplexType( s, type.Name );

			schemaSet.Add( s ); 

			return ct;
		}

		#endregion	
	}
}
