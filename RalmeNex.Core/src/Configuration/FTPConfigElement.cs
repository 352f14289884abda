/*
 * Describes one FTP endpoint as a configuration element: the server, port, credentials, security
 * mode and passive flag, the source and destination directories, and nested PGP, X.509 and SSH
 * settings. A static constructor builds one ConfigurationProperty per setting and registers them
 * all in a single shared collection. The Properties override hands that collection to the
 * configuration system. Every typed accessor reads and writes through the base indexer, keyed by
 * those same descriptor objects, so the defaults and required flags set in the static constructor
 * are what loading applies.
 */
using System;
using System.Configuration;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using log4net;

namespace RalmeNex.Configuration
{		
	[Serializable]
	[XmlRoot("FTPConfig")]
	public class FTPConfigElement : ConfigurationElement, IXmlSerializable
	{
		#region -Local Variables-

		/// <summary>
		/// Descriptors are static and shared by all instances; each per-instance value is stored in
		/// the base element under the matching descriptor object.
		/// </summary>
		private static ConfigurationProperty _server;
		private static ConfigurationProperty _port;
		private static ConfigurationProperty _user;
		private static ConfigurationProperty _password;
		private static ConfigurationProperty _security;
		private static ConfigurationProperty _passive;
		private static ConfigurationProperty _destinationDirectory;
		private static ConfigurationProperty _sourceDirectory;
		private static ConfigurationProperty _pgpConfig;
		private static ConfigurationProperty _x509Config;
		private static ConfigurationProperty _sshConfig;
		private static ConfigurationPropertyCollection _props;

		#endregion

		#region -Private Variables-

		private ILog _log = LogManager.GetLogger(typeof(FTPConfigElement));

		#endregion

		#region -Constructors-

		static FTPConfigElement()
		{
			_props = new ConfigurationPropertyCollection();

			// server, user and password are created with IsRequired and no default, so the
			// configuration system reports an error when a loaded element lacks any of them.
			_server = new ConfigurationProperty("server", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
			// When the attribute is absent, these defaults apply: port 21, security Explicit,
			// passive true and an empty destination directory.
			_port = new ConfigurationProperty("port", typeof(int), 21, ConfigurationPropertyOptions.None);
			_user = new ConfigurationProperty("user", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
			_password = new ConfigurationProperty("password", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
			_security = new ConfigurationProperty("security", typeof(FTPSecurity), FTPSecurity.Explicit, ConfigurationPropertyOptions.None);
			_passive = new ConfigurationProperty("passive", typeof(bool), true, ConfigurationPropertyOptions.None);
			_destinationDirectory = new ConfigurationProperty("destinationDirectory", typeof(string), string.Empty, ConfigurationPropertyOptions.None);
			_sourceDirectory = new ConfigurationProperty("sourceDirectory", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			// The three nested settings are whole child elements of their own element types rather
			// than attributes, and none of them is required.
			_pgpConfig = new ConfigurationProperty("pgpConfig", typeof(PGPConfigElement), null, ConfigurationPropertyOptions.None);
			_x509Config = new ConfigurationProperty("x509Config", typeof(X509ConfigElement), null, ConfigurationPropertyOptions.None);
			_sshConfig = new ConfigurationProperty("sshConfig", typeof(SSHConfigElement), null, ConfigurationPropertyOptions.None);

			// Only descriptors added to _props are known to this element; a descriptor created
			// above but not added here would not be loaded or stored.
			_props.Add(_server);
			_props.Add(_port);
			_props.Add(_user);
			_props.Add(_password);
			_props.Add(_security);
			_props.Add(_passive);
			_props.Add(_destinationDirectory);
			_props.Add(_sourceDirectory);
			_props.Add(_pgpConfig);
			_props.Add(_x509Config);
			_props.Add(_sshConfig);
		}

		#endregion

		#region -Properties-

		/// <summary>
		/// Returning the static collection makes these descriptors, with their defaults and option
		/// flags, the ones that govern loading of this element.
		/// </summary>
		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _props;
			}
		}

		[ConfigurationProperty("server", IsRequired = true)]
		public string Server
		{
			get
			{
				return (string)this[_server];
			}
			set
			{
				this[_server] = value;
			}
		}

		[ConfigurationProperty("port", IsRequired = true)]
		public int Port
		{
			get
			{
				// The configuration system converts the attribute text to int using the
				// descriptor's type, so the unboxing cast here receives an int, 21 when the
				// attribute is omitted.
				return (int)this[_port];
			}
			set
			{
				this[_port] = value;
			}
		}

		[ConfigurationProperty("user", IsRequired = true)]
		public string User
		{
			get
			{
				return (string)this[_user];
			}
			set
			{
				this[_user] = value;
			}
		}

		[ConfigurationProperty("password", IsRequired = true)]
		public string Password
		{
			get
			{
				return (string)this[_password];
			}
			set
			{
				this[_password] = value;
			}
		}

		[ConfigurationProperty("security", IsRequired = true)]
		public FTPSecurity Security
		{
			get
			{
				// The attribute text is converted to the FTPSecurity enum by the descriptor's
				// type; omitted, it yields Explicit.
				return (FTPSecurity)this[_security];
			}
			set
			{
				this[_security] = value;
			}
		}

		[ConfigurationProperty("passive", IsRequired = true)]
		public bool Passive
		{
			get
			{
				return (bool)this[_passive];
			}
			set
			{
				this[_passive] = value;
			}
		}

		[ConfigurationProperty("destinationDirectory", IsRequired = true)]
		public string DestinationDirectory
		{
			get
			{
				return (string)this[_destinationDirectory];
			}
			set
			{
				this[_destinationDirectory] = value;
			}
		}

		[ConfigurationProperty("sourceDirectory", IsRequired = true)]
		public string SourceDirectory
		{
			get
			{
				return (string)this[_sourceDirectory];
			}
			set
			{
				this[_sourceDirectory] = value;
			}
		}

		[ConfigurationProperty("pgpConfig", IsRequired = true)]
		public PGPConfigElement PGPConfig
		{
			get
			{
				// The value is the child pgpConfig element that was parsed by PGPConfigElement's
				// own descriptors.
				return (PGPConfigElement)this[_pgpConfig];
			}
			set
			{
				this[_pgpConfig] = value;
			}
		}

		[ConfigurationProperty("x509Config", IsRequired = true)]
		public X509ConfigElement X509Config
		{
			get
			{
				return (X509ConfigElement)this[_x509Config];
			}
			set
			{
				this[_x509Config] = value;
			}
		}

		[ConfigurationProperty("sshConfig", IsRequired = true)]
		public SSHConfigElement SSHConfig
		{
			get
			{
				return (SSHConfigElement)this[_sshConfig];
			}
			set
			{
				this[_sshConfig] = value;
			}
		}

		#endregion



		/// <summary>
		/// Produces three newline-terminated lines and covers only server, port and user; with port
		/// 21 the second line reads "port: [21]".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine(string.Format("server: [{0}]", this.Server));
			sb.AppendLine(string.Format("port: [{0}]", this.Port));
			sb.AppendLine(string.Format("user: [{0}]", this.User));

			return sb.ToString();
		}

		#region IXmlSerializable Members

		/// <summary>
		/// Returning null tells XmlSerializer that no inline schema is supplied for this type.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return (null);
		}

		public void ReadXml(XmlReader reader)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void WriteXml(XmlWriter writer)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
