/*
 * Exposes three optional crypto settings (a registrator name, a key size and a key type) from a
 * configuration element, and carries them through .NET binary serialization. The static
 * constructor builds one property collection that every instance shares. The Properties override
 * hands that collection to ConfigurationElement, so the typed accessors read and write the base
 * class's value store through those ConfigurationProperty objects. The serialization constructor
 * and GetObjectData use the same three attribute names as keys.
 */
using System;
using System.Text;
using System.Configuration;
using System.Runtime.Serialization;
using log4net;

namespace RalmeNex.Crypto.Configuration
{
    [Serializable]
    public class CryptoConfigurationElement : ConfigurationElement, ISerializable
    {
        private static ILog _log = LogManager.GetLogger(typeof(CryptoConfigurationElement));
        private const string RegistratorAttr = "registrator";
        private const string KeySizeAttr = "keySize";
        private const string KeyTypeAttr = "keyType";
        private static ConfigurationPropertyCollection _props;
        private static ConfigurationProperty _registrator;
        private static ConfigurationProperty _keySize;
        private static ConfigurationProperty _keyType;

        /// <summary>
        /// Runs once per AppDomain before first use. When an attribute is absent, its default
        /// applies: the registrator falls back to UNSET, the key type to AES, and the key size to
        /// the RsaKeyLengths.Bit2048 member cast to int.
        /// </summary>
        static CryptoConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();
            _registrator = new ConfigurationProperty(RegistratorAttr, typeof(string), "UNSET", ConfigurationPropertyOptions.None);
            _keySize = new ConfigurationProperty(KeySizeAttr, typeof(Int32), (int)RsaKeyLengths.Bit2048, ConfigurationPropertyOptions.None);
            _keyType = new ConfigurationProperty(KeyTypeAttr, typeof(string), "AES", ConfigurationPropertyOptions.None);
            
            _props.Add(_registrator);
            _props.Add(_keySize);
            _props.Add(_keyType);
        }

        public CryptoConfigurationElement()
        {
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        /// <summary>
        /// Rebuilds the element through the public setters, so the values land in the base class's
        /// store. SerializationInfo.GetString and GetInt32 throw if a key written by GetObjectData
        /// is missing.
        /// </summary>
        protected CryptoConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            this.Registrator = info.GetString(RegistratorAttr);
            this.KeySize = info.GetInt32(KeySizeAttr);
            this.KeyType = info.GetString(KeyTypeAttr);
        }

        [ConfigurationProperty(RegistratorAttr, IsRequired = false)]
        public string Registrator
        {
            get { return (string)this[_registrator]; }
            set { this[_registrator] = value; }
        }

        [ConfigurationProperty(KeySizeAttr, IsRequired = false)]
        public int KeySize
        {
            get { return (int)this[_keySize]; }
            set { this[_keySize] = value; }
        }

        [ConfigurationProperty(KeyTypeAttr, IsRequired = false)]
        public string KeyType
        {
            get { return (string)this[_keyType]; }
            set { this[_keyType] = value; }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(RegistratorAttr, Registrator);
            info.AddValue(KeySizeAttr, KeySize);
            info.AddValue(KeyTypeAttr, KeyType);
        }
    }
}
