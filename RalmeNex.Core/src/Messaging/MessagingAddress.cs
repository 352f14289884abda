namespace RalmeNex.Messaging
{
	using RalmeNex.Configuration;

	/// <summary>
	/// Represents a messaging address known by the current application.
	/// </summary>
	public class MessagingAddress
	{
		/// <summary>
		/// Constructs an instance of the Messaging Address reflecting the
		/// supplied configuration information.
		/// </summary>
		/// <param name="config">The source configuration element.</param>
		public MessagingAddress( MessagingAddressElement config ) 
			: this( config.Name, config.Address ) { }

		/// <summary>
		/// Constructs an instance of the Messaging Address with the supplied
		/// name and address values and an empty lookup value.
		/// </summary>
		/// <param name="name">The name of this address.</param>
		/// <param name="address">The address value of this entry.</param>
		public MessagingAddress( string name, string address ) 
			: this( string.Empty, name, address ) { }
		
		/// <summary>
		/// Constructs an instance of the Messaging Address with the supplied
		/// lookup, Name and address values.
		/// </summary>
		/// <param name="refName">The lookup reference for this address entry.</param>
		/// <param name="name">The name of this address.</param>
		/// <param name="address">The address value of this entry.</param>
		public MessagingAddress( string refName, string name, string address )
		{
			// Every constructor ends here, so these values always replace the field initializers,
			// even with null. Addresses built from configuration get an empty RefName.
			this._ref = refName;
			this._name = name;
			this._address = address;
		}
		
		/// <summary>
		/// These initial values never survive construction, because every path passes through the
		/// three-argument constructor.
		/// </summary>
		private string _ref = string.Empty;
		private string _name = string.Empty;
		private string _address = string.Empty;

		/// <summary>
		/// Gets the messaging address name value.
		/// </summary>
		public string Name { get{ return this._name; } }

		/// <summary>
		/// Gets the actual messaging address.
		/// </summary>
		public string Address { get{ return this._address; } }

		/// <summary>
		/// Gets the reference lookup value for this addres entry.
		/// </summary>
		/// <remarks>This value is an enumeration typically used in code
		/// to make discovery of a specific address easier.</remarks>
		public string RefName { get { return this._ref; } }
	}
}
