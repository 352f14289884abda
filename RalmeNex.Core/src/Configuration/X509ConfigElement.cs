/*
 * Holds settings for an X.509 certificate: an authenticate flag, the store, location and subject
 * of the certificate, a flag for using a PFX file, and that file's path and password. The values
 * can come from a configuration file, where every attribute is required and stored in the
 * ConfigurationElement property bag. They can also come from XmlSerializer through
 * IXmlSerializable, where ReadXml and WriteXml exchange them as a fixed sequence of seven child
 * elements. The two paths share the same properties, so a value read either way is seen through
 * the same getters.
 */
using System;
using System.Configuration;
using System.Net.Security;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using RalmeNex.Configuration;

using log4net;

namespace RalmeNex.Configuration
{
    /// <summary>
    /// XmlSerializer writes the wrapper element under this name. ReadXml consumes the wrapper
    /// without checking its name.
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName="X509Config")]
    public class X509ConfigElement : ConfigurationElement, IXmlSerializable
    {
        #region --- members ---

        private static ConfigurationProperty _authenticate;
        private static ConfigurationProperty _certStore;
        private static ConfigurationProperty _certLocation;
        private static ConfigurationProperty _certSubject;
        private static ConfigurationProperty _usePFXFile;
        private static ConfigurationProperty _pfxFile;
        private static ConfigurationProperty _pfxFilePassword;

        private static ConfigurationPropertyCollection _props;

        #endregion  --- members ---

        static X509ConfigElement()
        {
            _props = new ConfigurationPropertyCollection();
            // All seven attributes are marked required, so the defaults given here for
            // authenticate and usePFXFile only matter for instances built in code.
            _authenticate = new ConfigurationProperty("authenticate", typeof(bool), true, ConfigurationPropertyOptions.IsRequired);
            _certStore = new ConfigurationProperty("certStore", typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _certLocation = new ConfigurationProperty("certLocation", typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _certSubject = new ConfigurationProperty("certSubject", typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _usePFXFile = new ConfigurationProperty("usePFXFile", typeof(bool), false, ConfigurationPropertyOptions.IsRequired);
            _pfxFile = new ConfigurationProperty("pfxFile", typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _pfxFilePassword = new ConfigurationProperty("pfxFilePassword", typeof(string), null, ConfigurationPropertyOptions.IsRequired);

            _props.Add(_authenticate);
            _props.Add(_certStore);
            _props.Add(_certLocation);
            _props.Add(_certSubject);
            _props.Add(_usePFXFile);
            _props.Add(_pfxFile);
            _props.Add(_pfxFilePassword);
        }

        private readonly ILog _log = LogManager.GetLogger(typeof(X509ConfigElement));

        public X509ConfigElement() : base()
        {
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        [ConfigurationProperty("authenticate", IsRequired = true)]
        public bool Authenticate
        {
            get
            {
                return (bool)this[_authenticate];
            }
            set
            {
                this[_authenticate] = value;
            }
        }

        [ConfigurationProperty("certStore", IsRequired = true)]
        public string CertificateStore
        {
            get
            {
                return (string)this[_certStore];
            }
            set
            {
                this[_certStore] = value;
            }
        }

        [ConfigurationProperty("certLocation", IsRequired = true)]
        public string CertificateLocation
        {
            get
            {
                return (string)this[_certLocation];
            }
            set
            {
                this[_certLocation] = value;
            }
        }

        [ConfigurationProperty("certSubject", IsRequired = true)]
        public string CertificateSubject
        {
            get
            {
                return (string)this[_certSubject];
            }
            set
            {
                this[_certSubject] = value;
            }
        }

        [ConfigurationProperty("usePFXFile", IsRequired = true)]
        public bool UsePFXFile
        {
            get
            {
                return (bool)this[_usePFXFile];
            }
            set
            {
                this[_usePFXFile] = value;
            }
        }

        [ConfigurationProperty("pfxFile", IsRequired = true)]
        public string PFXFile
        {
            get
            {
                return (string)this[_pfxFile];
            }
            set
            {
                this[_pfxFile] = value;
            }
        }

        [ConfigurationProperty("pfxFilePassword", IsRequired = true)]
        public string PFXFilePassword
        {
            get
            {
                return (string)this[_pfxFilePassword];
            }
            set
            {
                this[_pfxFilePassword] = value;
            }
        }

        #region IXmlSerializable Members

        /// <summary>
        /// Returns null, as IXmlSerializable expects when no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the children by position, not by name, so the seventh child is taken as the
        /// password whatever it is called. bool.Parse accepts True or False in any case and throws
        /// FormatException on anything else.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement();
            Authenticate = bool.Parse(reader.ReadElementContentAsString());
            CertificateStore = reader.ReadElementContentAsString();
            CertificateLocation = reader.ReadElementContentAsString();
            CertificateSubject = reader.ReadElementContentAsString();
            UsePFXFile = bool.Parse(reader.ReadElementContentAsString());
            PFXFile = reader.ReadElementContentAsString();
            PFXFilePassword = reader.ReadElementContentAsString();
            // The wrapper must close right after the seventh child; an extra child makes this call
            // throw.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the seven children in the order ReadXml expects, and the serializer writes the
        /// wrapper element itself. bool.ToString produces True or False, which bool.Parse reads
        /// back.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Authenticate", this.Authenticate.ToString());
            writer.WriteElementString("CertStore", this.CertificateStore);
            writer.WriteElementString("CertLocation", this.CertificateLocation);
            writer.WriteElementString("CertSubject", this.CertificateSubject);
            writer.WriteElementString("UsePFXFile", this.UsePFXFile.ToString());
            writer.WriteElementString("PFXFile", this.PFXFile);
            writer.WriteElementString("PFXFilePassword", this.PFXFilePassword);
        }

        #endregion
    }
}
