using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using log4net;
using RalmeNex.Messaging;
namespace RalmeNex.Configuration
{
    /// <summary>
    /// Configuration component that supports the <seealso cref="MessageController"/>.
    /// </summary>
    public class MessageControllerConfigSection : ConfigurationSection
    {
        #region Private members
        private static ILog _log = LogManager.GetLogger(typeof(MessageControllerConfigSection));
        /// <summary>
        /// Shared by all instances and filled once in the static constructor from
        /// MessagingProtocols.
        /// </summary>
        private static Dictionary<int, string> _protocolNames = new Dictionary<int, string>();
        #endregion

        private static ConfigurationProperty _rootPath;
        private static ConfigurationProperty _useXml;
        private static ConfigurationProperty _queues;
        private static ConfigurationProperty _protocols;
        private static ConfigurationProperty _retryInterval;
        private static ConfigurationProperty _retryCount;
        private static ConfigurationProperty _archiveDays;
        private static ConfigurationProperty _wellknownSystemQueue;
        private static ConfigurationProperty _wellknownConfigQueue;
        private static ConfigurationProperty _wellknownAppQueue;
        private static ConfigurationProperty _enabled;
        private static ConfigurationProperty _appMsgResynchDepth;
        private static ConfigurationProperty _appMsgTtl;
        private static ConfigurationProperty _appMsgRetryInterval;
        private static ConfigurationProperty _addressResolvers;
        private static ConfigurationProperty _addresses;
        private static ConfigurationProperty _addressGrps;
        private static ConfigurationPropertyCollection _props;
        public static readonly string DefaultConfigSectionName = "jaguar.messaging";
        /// <summary>
        /// Name of application configuration key containing, as a string,
        /// the location of the messaging configuration.  This key is optional.
        /// </summary>
        public static readonly string ConfigSectionFileName = "jaguar.messaging.file";
        /// <summary>
        /// Name of application configuration key containing the path to the messaging 
        /// configuration data within the configuration file.
        /// </summary>
        public static readonly string MessageControllerSectionSettingName = "jaguar.messaging.section";

        /// <summary>
        /// The protocol map must be built before any section is read; each enum value becomes int
        /// to name.
        /// </summary>
        static MessageControllerConfigSection() {
            foreach (MessagingProtocols p in Enum.GetValues(typeof(MessagingProtocols))) {
                _protocolNames.Add((int)p, p.ToString());
            }
            _props = new ConfigurationPropertyCollection();
            _rootPath = new ConfigurationProperty("rootPath", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
            _useXml = new ConfigurationProperty("useXml", typeof(bool), true, ConfigurationPropertyOptions.None);
            _queues = new ConfigurationProperty("queues", typeof(QueueConfigElements), null, ConfigurationPropertyOptions.IsRequired);
            _protocols = new ConfigurationProperty("protocols", typeof(ProtocolConfigElements), null, ConfigurationPropertyOptions.IsRequired);
            // A retryCount of 0 means retry without limit.
            _retryCount = new ConfigurationProperty("retryCount", typeof(uint), 0u, ConfigurationPropertyOptions.None);
            _retryInterval = new ConfigurationProperty("retryInterval", typeof(uint), 60u, ConfigurationPropertyOptions.None);
            _archiveDays = new ConfigurationProperty("archiveDays", typeof(uint), 30u, ConfigurationPropertyOptions.None);
            _wellknownSystemQueue = new ConfigurationProperty("wellKnownSystemQueue", typeof(string), "system", ConfigurationPropertyOptions.None);
            _wellknownConfigQueue = new ConfigurationProperty("wellKnownConfigQueue", typeof(string), "config", ConfigurationPropertyOptions.None);
            _wellknownAppQueue = new ConfigurationProperty("wellKnownAppQueue", typeof(string), "appMsgs", ConfigurationPropertyOptions.None);
            _enabled = new ConfigurationProperty("enabled", typeof(bool), false, ConfigurationPropertyOptions.None);
            _appMsgResynchDepth = new ConfigurationProperty("appMsgResynchDepth", typeof(uint), 0u, ConfigurationPropertyOptions.None);
            _appMsgRetryInterval = new ConfigurationProperty("appMsgRetryInterval", typeof(uint), 0u, ConfigurationPropertyOptions.None);
            _appMsgTtl = new ConfigurationProperty("appMsgTtl", typeof(uint), 0u, ConfigurationPropertyOptions.None);
            _addressResolvers = new ConfigurationProperty("resolvers", typeof(AddressResolverConfigElements), null, ConfigurationPropertyOptions.None);
            _addresses = new ConfigurationProperty("addresses", typeof(MessagingAddressElements), null, ConfigurationPropertyOptions.None);
            _addressGrps = new ConfigurationProperty("addressGroups", typeof(MessagingGroupElements), null, ConfigurationPropertyOptions.None);
            _props.Add(_rootPath);
            _props.Add(_useXml);
            _props.Add(_queues);
            _props.Add(_protocols);
            _props.Add(_retryInterval);
            _props.Add(_retryCount);
            _props.Add(_archiveDays);
            _props.Add(_wellknownSystemQueue);
            _props.Add(_wellknownConfigQueue);
            _props.Add(_wellknownAppQueue);
            _props.Add(_enabled);
            _props.Add(_appMsgResynchDepth);
            _props.Add(_appMsgRetryInterval);
            _props.Add(_appMsgTtl);
            _props.Add(_addressResolvers);
            _props.Add(_addresses);
            _props.Add(_addressGrps);
        }
        /// <summary>
        /// Retrieves the messaging configuration section named 
        /// in the application configuration settings under 
        /// <see cref="DefaultConfigSectionName"/>.
        /// </summary>
        /// <remarks>
        /// Searches for an application setting with a key value
        /// of "jaguar.messaging".  If not, found, then defaults 
        /// to a section name in the application configuration
        /// file of "jaguar.messaging".
        /// </remarks>
        /// <returns></returns>
        public static MessageControllerConfigSection GetSection() {
            // The app setting named "jaguar.messaging" may supply another section name; empty or
            // missing falls back to "jaguar.messaging".
            string appSettingName = ConfigurationManager.AppSettings[DefaultConfigSectionName];
            if (string.IsNullOrEmpty(appSettingName)) return GetSection(DefaultConfigSectionName);
            else return GetSection(appSettingName);
        }
        /// <summary>
        /// Retrieves the configuration section specified where the
        /// section contains the messaging configuration for hosting
        /// applications.  This overrides the default configuration
        /// values provided with a section contained in a separate
        /// file named by the application setting <see cref="ConfigSectionFileName"/>.
        /// </summary>
        /// <param name="name">Name of messaging configuration section, as read from config file.</param>
        /// <returns>MessageControllerConfigSection object or null if it can not be found in either location.</returns>
        public static MessageControllerConfigSection GetSection(string name) {
            // Without the file setting, or when it resolves to empty, the section comes from the
            // main config. A configured but missing file only logs a warning and uses the main
            // config too.
            string configuredPath = ConfigurationManager.AppSettings[ConfigSectionFileName];
            string resolvedPath = Utilities.ResolveRelativePath(configuredPath);
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("Resolved configured path [{0}] to [{1}].", configuredPath, resolvedPath);
            }
            if (string.IsNullOrEmpty(resolvedPath)) {
                // Returns null if the section is absent or of another type.
                return ConfigurationManager.GetSection(name) as MessageControllerConfigSection;
            }
            else {
                if (File.Exists(resolvedPath)) {
                    if (_log.IsDebugEnabled) _log.DebugFormat("Loading messaging configuration from '{0}'.", resolvedPath);
                    return getSectionFromFile(resolvedPath, name);
                }
                else {
                    _log.WarnFormat("Messaging configuration should come from '{0}', but that file does not exist.  Using main configuration file.", resolvedPath);
                    return ConfigurationManager.GetSection(name) as MessageControllerConfigSection;
                }
            }
        }
        /// <summary>
        /// Retrieves the messaging configuration section from the specified 
        /// configuration file, using the app setting name specified by 
        /// <see cref="DefaultConfigSectionName"/> contained in the app config 
        /// file to determine the mseaaging configuration section name.  If not
        /// specified, then "jaguar.messaging".
        /// </summary>
        /// <param name="fileName">Name of external configuration file.</param>
        /// <returns></returns>
        public static MessageControllerConfigSection GetSectionFromFile(string fileName) {
            string appSettingName = ConfigurationManager.AppSettings[DefaultConfigSectionName];
            if (string.IsNullOrEmpty(appSettingName)) return GetSectionFromFile(fileName, DefaultConfigSectionName);
            else return GetSectionFromFile(fileName, appSettingName);
        }
        /// <summary>
        /// Retrieves a messaging configuration section from a specific configuration
        /// file, using the supplied section name.  This overrides the default
        /// values contained in the messaging configuration defined in the host process.
        /// </summary>
        /// <param name="fileName">External configuration file name.</param>
        /// <param name="name">Section name contained within configuration file.</param>
        /// <returns>MessageControllerConfigSection if section is successfully resolved; Otherwise throws exception.</returns>
        /// <exception cref="System.IO.FileNotFoundException">If file can not be located.</exception>
        public static MessageControllerConfigSection GetSectionFromFile(string fileName, string name) {
            // Unlike GetSection(string), a missing file throws here instead of falling back.
            fileName = Utilities.ResolveRelativePath(fileName);
            return getSectionFromFile(fileName, name);
        }
        private static MessageControllerConfigSection getSectionFromFile(string fileName, string name) {
            System.Configuration.Configuration configuration = getConfiguration(fileName);
            return configuration.GetSection(name) as MessageControllerConfigSection;
        }
        /// <summary>
        /// Opens any path as an exe config. It throws FileNotFoundException when the file is
        /// missing.
        /// </summary>
        private static System.Configuration.Configuration getConfiguration(string fileName) {
            if (File.Exists(fileName)) {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = fileName;
                return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            }
            else {
                throw new FileNotFoundException("File not found.", fileName);
            }
        }
        /// <summary>
        /// Retrieves the messaging configuration section defined in the app
        /// config file or its alternate location defined under application
        /// config setting named by <see cref="ConfigSectionFileName"/>.
        /// </summary>
        /// <returns></returns>
        public static System.Configuration.Configuration GetConfiguration() {
            // Returns the whole Configuration object of the external file when one is set,
            // otherwise of the running exe. A configured but missing file throws.
            string configuredPath = ConfigurationManager.AppSettings[ConfigSectionFileName];
            string resolvedPath = Utilities.ResolveRelativePath(configuredPath);
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("Resolved configured path [{0}] to [{1}].", configuredPath, resolvedPath);
            }
            if (string.IsNullOrEmpty(resolvedPath)) {
                return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }
            else {
                return getConfiguration(resolvedPath);
            }
        }
        /// <summary>
        /// Root disk path on the file system where queues are defined, 
        /// expressed as relative or absolute URI.
        /// </summary>
        [ConfigurationProperty("rootPath", IsRequired = true)]
        public string RootPath {
            get { return (string)base[_rootPath]; }
            set { base[_rootPath] = value; }
        }
        /// <summary>
        /// The resolved path is cached on first read, so later changes to RootPath are not
        /// reflected.
        /// </summary>
        private string _resolvedPath = null;
        /// <summary>
        /// Returns the full absolute path of the root path property.
        /// </summary>
        public string ResolvedRootPath {
            get {
                if (_resolvedPath == null) {
                    _resolvedPath = Utilities.ResolveRelativePath(this.RootPath);
                }
                return _resolvedPath;
            }
        }
        [ConfigurationProperty("useXml", IsRequired = false)]
        public bool UseXml {
            get { return (bool)base[_useXml]; }
            set { base[_useXml] = value; }
        }
        /// <summary>
        /// Config element containing named queue elements.
        /// </summary>
        [ConfigurationProperty("queues", IsRequired = true)]
        public QueueConfigElements Queues {
            get { return (QueueConfigElements)base[_queues]; }
            set { base[_queues] = value; }
        }
        /// <summary>
        /// Config elemnet containing list of communications protocols to be used.
        /// </summary>
        [ConfigurationProperty("protocols", IsRequired = true)]
        public ProtocolConfigElements Protocols {
            get { return (ProtocolConfigElements)base[_protocols]; }
            set { base[_protocols] = value; }
        }
        /// <summary>
        /// Time between retries to process message, in EPOCH time.
        /// </summary>
        [ConfigurationProperty("retryInterval", IsRequired = false)]
        public uint RetryInterval {
            get { return (uint)base[_retryInterval]; }
            set { base[_retryInterval] = value; }
        }
        /// <summary>
        /// Retry count -- zero is for infinite retry, otherwise 
        /// allows you to specify a finite number of retries.
        /// </summary>
        [ConfigurationProperty("retryCount", IsRequired = false)]
        public uint RetryCount {
            get { return (uint)base[_retryCount]; }
            set { base[_retryCount] = value; }
        }
        /// <summary>
        /// Number of days to retain archives.
        /// </summary>
        [ConfigurationProperty("archiveDays", IsRequired = false)]
        public uint ArchiveDays {
            get { return (uint)base[_archiveDays]; }
            set { base[_archiveDays] = value; }
        }
        [ConfigurationProperty("wellKnownSystemQueue", IsRequired = false)]
        public string WellknownSystemQueue {
            get { return (string)base[_wellknownSystemQueue]; }
            set { base[_wellknownSystemQueue] = value; }
        }
        [ConfigurationProperty("wellKnownConfigQueue", IsRequired = false)]
        public string WellknownConfigQueue {
            get { return (string)base[_wellknownConfigQueue]; }
            set { base[_wellknownConfigQueue] = value; }
        }
        [ConfigurationProperty("wellKnownAppQueue", IsRequired = false)]
        public string WellknownAppQueue {
            get { return (string)base[_wellknownAppQueue]; }
            set { base[_wellknownAppQueue] = value; }
        }
        [ConfigurationProperty("enabled", IsRequired = false)]
        public bool Enabled {
            get { return (bool)base[_enabled]; }
            set { base[_enabled] = value; }
        }
        /// <summary>
        /// How often should we check queues to ensure application
        /// services are still online.
        /// </summary>
        [ConfigurationProperty("appMsgRetryInterval", IsRequired = false)]
        public uint AppMsgRetryInterval {
            get { return (uint)base[_appMsgRetryInterval]; }
            set { base[_appMsgRetryInterval] = value; }
        }
        /// <summary>
        /// Time-to-live for application messages on queue (uint epoch seconds).
        /// </summary>
        [ConfigurationProperty("appMsgTtl", IsRequired = false)]
        public uint AppMsgTtl {
            get { return (uint)base[_appMsgTtl]; }
            set { base[_appMsgTtl] = value; }
        }
        /// <summary>
        /// How deep to look in the queues for application messages that we know
        /// we have seen.  Since items are removed from the log, but remain in the queue
        /// to provide an additional layer of resilience.
        /// </summary>
        [ConfigurationProperty("appMsgResynchDepth", IsRequired = false)]
        public uint AppMsgResynchDepth {
            get { return (uint)base[_appMsgResynchDepth]; }
            set { base[_appMsgResynchDepth] = value; }
        }
        [ConfigurationProperty("resolvers", IsRequired = false)]
        public AddressResolverConfigElements AddressResolvers {
            get { return (AddressResolverConfigElements)base[_addressResolvers]; }
            set { base[_addressResolvers] = value; }
        }
        [ConfigurationProperty("addresses", IsRequired = false)]
        public MessagingAddressElements Addresses {
            get { return (MessagingAddressElements)base[_addresses]; }
            set { base[_addresses] = value; }
        }
        [ConfigurationProperty("addressGroups", IsRequired = false)]
        public MessagingGroupElements AddressGroups {
            get { return (MessagingGroupElements)base[_addressGrps]; }
            set { base[_addressGrps] = value; }
        }
        /// <summary>
        /// Returns dictionary of messaging protocols.
        /// </summary>
        /// <remarks>
        /// These should be in the name space <see cref="RalmeNex.Messaging.MessagingProtocols">MessagingProtocols</see>
        /// </remarks>
        public Dictionary<int, string> MessagingProtocols {
            // Returns the shared static dictionary; changes made by any caller are seen by every
            // section.
            get { return _protocolNames; }
        }
    }
}
