/*
 * Binds one file server's settings from the application configuration file (its name, listener,
 * pusher, puller and encryption elements) and lets the same object be written to and rebuilt from
 * a SerializationInfo. The static constructor builds the ConfigurationProperty objects once per
 * type, and each public property reads or writes the base element's value store through the
 * matching object. GetObjectData and the protected serialization constructor use the same
 * attribute-name constants as keys, so a value written under one key is read back under that key.
 * FileServerV2ConfigurationElement.Upgrade takes an instance of this type as its input.
 */
using RalmeNex.Crypto.Configuration;
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    /// <summary>
    /// Configuration element for the FileServer.  On top of storing
    /// configuration details, also supports serialization.
    /// </summary>
    [Serializable()]
        public class FileServerConfigurationElement : ConfigurationElement, ISerializable
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileServerConfigurationElement));

        /// <summary>
        /// Each name serves twice: as the attribute or child element name in the configuration
        /// file, and as the key under which the value is serialized, so renaming one changes both
        /// the file format and the serialized form.
        /// </summary>
        const string ListenerAttr = "listenerConfiguration";
        const string PusherAttr = "pusherConfiguration";
        const string NameAttr = "name";
        const string CryptoAttr = "cryptoConfiguration";
        const string PullerAttr = "pullerConfigurations";

        static private ConfigurationPropertyCollection _props;
        static ConfigurationProperty _cryptoConfig;
        static ConfigurationProperty _listenerConfig;
        static ConfigurationProperty _pusherConfig;
        static ConfigurationProperty _pullerConfig;
        static ConfigurationProperty _name;

        /// <summary>
        /// ctor to define any default settings at an entire section level.
        /// </summary>
        static FileServerConfigurationElement()
        {
            // Runs once per type before first use, so every instance shares these property
            // definitions.
            _props = new ConfigurationPropertyCollection();

            // Required when loaded from a file; an instance built in code, such as by the test
            // constructor, reads "UNSET" through Name until it is set.
            _name = new ConfigurationProperty(NameAttr, typeof(string), "UNSET", ConfigurationPropertyOptions.IsRequired);
            _listenerConfig = new ConfigurationProperty(ListenerAttr, typeof(ListenerConfigurationElement), null, ConfigurationPropertyOptions.None);
            _pusherConfig = new ConfigurationProperty(PusherAttr, typeof(PusherConfigurationElement), null, ConfigurationPropertyOptions.None);
            // Encryption settings are marked required, unlike the listener, pusher and puller
            // elements.
            _cryptoConfig = new ConfigurationProperty(CryptoAttr, typeof(RalmeNex.Crypto.Configuration.CryptoConfigurationElement), null, ConfigurationPropertyOptions.IsRequired);
            _pullerConfig = new ConfigurationProperty(PullerAttr, typeof(PullerV2ConfigurationElements), null, ConfigurationPropertyOptions.None);

            _props.Add(_name);
            _props.Add(_listenerConfig);
            _props.Add(_pusherConfig);
            _props.Add(_pullerConfig);
        }

        /// <summary>
        /// Empty ctor for tests
        /// </summary>
        public FileServerConfigurationElement() : base()
        {
        }

        /// <summary>
        /// Serialization ctor.  Somewhere in the hierarchy, this is required.
        /// Use it, if needed.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected FileServerConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            // Reads each value back under the key GetObjectData wrote it with; a key missing from
            // info makes GetString or GetValue throw a SerializationException.
            Name = info.GetString(NameAttr);
            ListenerConfiguration = (ListenerConfigurationElement)info.GetValue(ListenerAttr, typeof(ListenerConfigurationElement));
            PusherConfiguration = (PusherConfigurationElement)info.GetValue(PusherAttr, typeof(PusherConfigurationElement));
            CryptoConfiguration = (RalmeNex.Crypto.Configuration.CryptoConfigurationElement)info.GetValue(CryptoAttr, typeof(RalmeNex.Crypto.Configuration.CryptoConfigurationElement));
            PullerConfigurations = (PullerV2ConfigurationElements)info.GetValue(PullerAttr, typeof(PullerV2ConfigurationElements));
        }

        /// <summary>
        /// Unique name for this particular configuration
        /// </summary>
        [ConfigurationProperty(NameAttr, IsRequired = true)]
        public string Name
        {
            // Every property goes through base[...] with its ConfigurationProperty, so values
            // loaded from the file and values set in code share one store.
            get { return ((string)base[_name]); }
            set { base[_name] = value; }
        }

        /// <summary>
        /// Listener configuration for this file server instance
        /// </summary>
        [ConfigurationProperty(ListenerAttr, IsRequired = false)]
        public ListenerConfigurationElement ListenerConfiguration
        {
            get { return ((ListenerConfigurationElement)base[_listenerConfig]); }
            set { base[_listenerConfig] = value; }
        }

        /// <summary>
        /// Push configuration for this file server instance (if any)
        /// </summary>
        [ConfigurationProperty(PusherAttr, IsRequired = false)]
        public PusherConfigurationElement PusherConfiguration
        {
            get { return ((PusherConfigurationElement)base[_pusherConfig]); }
            set { base[_pusherConfig] = value; }
        }

        /// <summary>
        /// Encryption configuration for this file server instance
        /// </summary>
        [ConfigurationProperty(CryptoAttr, IsRequired = true)]
        public RalmeNex.Crypto.Configuration.CryptoConfigurationElement CryptoConfiguration
        {
            get { return ((RalmeNex.Crypto.Configuration.CryptoConfigurationElement)base[_cryptoConfig]); }
            set { base[_cryptoConfig] = value; }
        }

        [ConfigurationProperty(PullerAttr, IsRequired = false)]
        public PullerV2ConfigurationElements PullerConfigurations
        {
            get { return ((PullerV2ConfigurationElements)base[_pullerConfig]); }
            set { base[_pullerConfig] = value; }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the five values, null child elements included, under the same constants the
            // serialization constructor reads; a new property has to be added in both places.
            info.AddValue(NameAttr, Name);
            info.AddValue(ListenerAttr, ListenerConfiguration);
            info.AddValue(PusherAttr, PusherConfiguration);
            info.AddValue(CryptoAttr, CryptoConfiguration);
            info.AddValue(PullerAttr, PullerConfigurations);
        }
    }

} // end namespace RalmeNex.Transfer.FileServer.Configuration
