/*
 * Binds a second-generation file server configuration in which a server has one listener and named
 * collections of pushers and pullers, with encryption settings held per pusher rather than at
 * server level. The static constructor defines the properties once, and the public properties read
 * and write the base value store. GetObjectData and the protected constructor move the same four
 * values through a SerializationInfo under matching keys. Upgrade converts a
 * FileServerConfigurationElement into this shape by moving its single pusher into the collection
 * and attaching the server-level encryption settings to it.
 */
using RalmeNex.Transfer.FileServer.Configuration;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    /// <summary>
    /// Configuration element for the FileServer.  On top of storing
    /// configuration details, also supports serialization.
    /// </summary>
    [System.Serializable]
    public class FileServerV2ConfigurationElement : ConfigurationElement, ISerializable
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileServerV2ConfigurationElement));

        const string ListenerAttr = "listenerConfiguration";
        /// <summary>
        /// Plural, unlike the single "pusherConfiguration" attribute of
        /// FileServerConfigurationElement, so a file written for that type does not fill this
        /// property.
        /// </summary>
        const string PusherAttr = "pusherConfigurations";
        const string NameAttr = "name";
        const string PullerAttr = "pullerConfigurations";

        static private ConfigurationPropertyCollection _props;
        static ConfigurationProperty _listenerConfig;
        static ConfigurationProperty _pusherConfig;
        static ConfigurationProperty _pullerConfig;
        static ConfigurationProperty _name;

        /// <summary>
        /// ctor to define any default settings at an entire section level.
        /// </summary>
        static FileServerV2ConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();

            _name = new ConfigurationProperty(NameAttr, typeof(string), "UNSET", ConfigurationPropertyOptions.IsRequired);
            _listenerConfig = new ConfigurationProperty(ListenerAttr, typeof(ListenerV2ConfigurationElement), null, ConfigurationPropertyOptions.None);
            // Pushers form a collection here, so one server can hold several; Upgrade addresses
            // them by name.
            _pusherConfig = new ConfigurationProperty(PusherAttr, typeof(PusherConfigurationElements), null, ConfigurationPropertyOptions.None);
            _pullerConfig = new ConfigurationProperty(PullerAttr, typeof(PullerV2ConfigurationElements), null, ConfigurationPropertyOptions.None);

            _props.Add(_name);
            _props.Add(_listenerConfig);
            _props.Add(_pusherConfig);
            _props.Add(_pullerConfig);
        }

        /// <summary>
        /// Empty ctor for tests
        /// </summary>
        public FileServerV2ConfigurationElement() : base()
        {
        }

        /// <summary>
        /// Serialization ctor.  Somewhere in the hierarchy, this is required.
        /// Use it, if needed.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected FileServerV2ConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            // Keys must match those written by GetObjectData; a missing key makes the
            // SerializationInfo getters throw.
            Name = info.GetString(NameAttr);
            ListenerConfiguration = (ListenerV2ConfigurationElement)info.GetValue(ListenerAttr, typeof(ListenerV2ConfigurationElement));
            PusherConfigurations = (PusherConfigurationElements)info.GetValue(PusherAttr, typeof(PusherConfigurationElements));
            PullerConfigurations = (PullerV2ConfigurationElements)info.GetValue(PullerAttr, typeof(PullerV2ConfigurationElements));
        }

        /// <summary>
        /// Unique name for this particular configuration
        /// </summary>
        [ConfigurationProperty(NameAttr, IsRequired = true)]
        public string Name
        {
            get { return ((string)base[_name]); }
            set { base[_name] = value; }
        }

        /// <summary>
        /// Listener configuration for this file server instance
        /// </summary>
        [ConfigurationProperty(ListenerAttr, IsRequired = false)]
        public ListenerV2ConfigurationElement ListenerConfiguration
        {
            get { return ((ListenerV2ConfigurationElement)base[_listenerConfig]); }
            set { base[_listenerConfig] = value; }
        }

        /// <summary>
        /// Push configuration for this file server instance (if any)
        /// </summary>
        [ConfigurationProperty(PusherAttr, IsRequired = false)]
        public PusherConfigurationElements PusherConfigurations
        {
            get { return ((PusherConfigurationElements)base[_pusherConfig]); }
            set { base[_pusherConfig] = value; }
        }

        [ConfigurationProperty(PullerAttr, IsRequired = false)]
        public PullerV2ConfigurationElements PullerConfigurations
        {
            get { return ((PullerV2ConfigurationElements)base[_pullerConfig]); }
            set { base[_pullerConfig] = value; }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(NameAttr, Name);
            info.AddValue(ListenerAttr, ListenerConfiguration);
            info.AddValue(PusherAttr, PusherConfigurations);
            info.AddValue(PullerAttr, PullerConfigurations);
        }

        /// <summary>
        /// Returning false lets the setters work on an instance that the base class would otherwise
        /// treat as read-only.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }

        /// <summary>
        /// Upgrade from v1.0 configuration
        /// </summary>
        /// <param name="v1"></param>
        /// <returns></returns>
        public static FileServerV2ConfigurationElement Upgrade(FileServerConfigurationElement v1)
        {
            // Starts from a fresh element, so with a null v1 the result carries only defaults,
            // with Name reading "UNSET".
            var v2 = new FileServerV2ConfigurationElement();

            if (v1 != null)
            {
                v2.Name = v1.Name;
                // The v1 pusher's name becomes its key in the collection: the upgraded pusher is
                // stored under that key and read back by the same key on the next line.
                v2.PusherConfigurations[v1.PusherConfiguration.Name] = PusherV2ConfigurationElement.Upgrade(v1.PusherConfiguration);
                // Encryption settings move from server level onto the upgraded pusher; the v1
                // listener and puller settings are not copied by this method.
                v2.PusherConfigurations[v1.PusherConfiguration.Name].CryptoConfiguration = v1.CryptoConfiguration;
            }

            return v2;
        }
    }

} // end namespace RalmeNex.Transfer.FileServer.Configuration
