/*
 * Describes one transfer context as a System.Configuration element. Its ten attributes and child
 * elements are declared as static ConfigurationProperty objects, built once in the static
 * constructor and handed to the configuration system through the Properties override. Every typed
 * property reads and writes through the base indexer with one of those objects, so defaults and
 * required flags come from the static constructor. The element can also be round-tripped through
 * ISerializable. GetObjectData stores each property under its attribute name, and the protected
 * serialization constructor reads the same names back through the property setters.
 * ContextV2ConfigurationElements keys these elements by Key and finds the default one through
 * DefaultKey.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;
using RalmeNex.FileHandler.Fileset.Configuration;
using RalmeNex.Crypto.Configuration;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable]
    public class ContextV2ConfigurationElement : ConfigurationElement, ISerializable
    {
        #region fields

        /// <summary>
        /// Key value that marks the default context. GetDefaultContext in the collection returns
        /// the element whose Key is exactly "*".
        /// </summary>
        private static string _defaultKey = "*";

        /// <summary>
        /// Attribute names. The same strings are the SerializationInfo names, so renaming one
        /// changes both the config attribute and the serialized field name. Data written under the
        /// old name can then no longer be read by the serialization constructor.
        /// </summary>
        private const string KeyAttr = "key";
        private const string EnabledAttr = "enabled";
        private const string NameAttr = "name";
        private const string FileSetAttr = "fileSet";
        private const string SourceFolderAttr = "sourceFolder";
        private const string MaintainRelativePathAttr = "maintainRelativePath";
        private const string ControlFileExtensionAttr = "controlFileExtension";
        private const string CryptoAttr = "cryptoConfiguration";
        private const string RegistrationMonitorConfigurationAttr = "registrationMonitorConfiguration";
        private const string TransferTemporaryFolderAttr = "transferTemporaryFolder";

        /// <summary>
        /// Descriptors shared by all instances and created before any instance exists. The base
        /// indexer uses them as keys for each instance's own values.
        /// </summary>
        protected static ConfigurationProperty _key;
        protected static ConfigurationProperty _enabled;
        protected static ConfigurationProperty _name;
        protected static ConfigurationProperty _fileSetConfig;
        protected static ConfigurationProperty _sourceFolder;       
        protected static ConfigurationProperty _maintainRelativePath;
        protected static ConfigurationProperty _controlFileExtension;
        protected static ConfigurationProperty _cryptoConfig;
        protected static ConfigurationProperty _registrationMonitorConfiguration;
        private static ConfigurationProperty _transferTemporaryFolder;
        
        /// <summary>
        /// Property set returned by Properties. It lists every attribute and child element this
        /// element recognises when configuration is parsed.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        #endregion

        #region constructors

        /// <summary>
        /// Parameterless constructor used by ContextV2ConfigurationElements.CreateNewElement for
        /// each &lt;context&gt; child.
        /// </summary>
        public ContextV2ConfigurationElement()
        {
        }
        /// <summary>
        /// Runs once per type before the first instance is created or a static member is used, so
        /// _props is complete before Properties is first read.
        /// </summary>
        static ContextV2ConfigurationElement()
        {
            // The Key and Name defaults are GUID strings generated once here, not per element.
            // Every context that omits the attribute in the same process therefore gets the same
            // value. Two such contexts share one Key, and ContextV2ConfigurationElements treats
            // them as duplicates.
            _key = new ConfigurationProperty(ContextV2ConfigurationElement.KeyAttr,
                typeof(string), Guid.NewGuid().ToString(), ConfigurationPropertyOptions.None);
            _name = new ConfigurationProperty(ContextV2ConfigurationElement.NameAttr,
                typeof(string), Guid.NewGuid().ToString(), ConfigurationPropertyOptions.IsRequired);
            _enabled = new ConfigurationProperty(ContextV2ConfigurationElement.EnabledAttr,
                typeof(bool), false, ConfigurationPropertyOptions.IsRequired);
            // Relative default stored as given; nothing here resolves it to an absolute path.
            _sourceFolder = new ConfigurationProperty(ContextV2ConfigurationElement.SourceFolderAttr,
                typeof(string), @".\PullFolder", ConfigurationPropertyOptions.IsRequired);
            // Child elements with a null default. fileSet and registrationMonitorConfiguration are
            // optional, while cryptoConfiguration carries the required option.
            _fileSetConfig = new ConfigurationProperty(ContextV2ConfigurationElement.FileSetAttr,
                typeof(FilesetV2ConfigurationElement), null, ConfigurationPropertyOptions.None);
            _maintainRelativePath = new ConfigurationProperty(ContextV2ConfigurationElement.MaintainRelativePathAttr,
                typeof(bool), true, ConfigurationPropertyOptions.None);
            // The default control file extension is an empty string, not null.
            _controlFileExtension = new ConfigurationProperty(ContextV2ConfigurationElement.ControlFileExtensionAttr,
                typeof(string), string.Empty, ConfigurationPropertyOptions.None);
            _cryptoConfig = new ConfigurationProperty(ContextV2ConfigurationElement.CryptoAttr,
                typeof(CryptoConfigurationElement), null, ConfigurationPropertyOptions.IsRequired);
            _registrationMonitorConfiguration = new ConfigurationProperty(ContextV2ConfigurationElement.RegistrationMonitorConfigurationAttr,
                typeof(RegistrationMonitorConfigurationElement), null, ConfigurationPropertyOptions.None);
            _transferTemporaryFolder = new ConfigurationProperty(ContextV2ConfigurationElement.TransferTemporaryFolderAttr,
                typeof(string), @"Transferring", ConfigurationPropertyOptions.None);

            // Every descriptor created above must be added here. A descriptor left out is unknown
            // to the configuration system even though its typed property compiles.
            _props = new ConfigurationPropertyCollection();
            _props.Add(ContextV2ConfigurationElement._key);
            _props.Add(ContextV2ConfigurationElement._name);
            _props.Add(ContextV2ConfigurationElement._enabled);
            _props.Add(ContextV2ConfigurationElement._sourceFolder);
            _props.Add(ContextV2ConfigurationElement._fileSetConfig);
            _props.Add(ContextV2ConfigurationElement._maintainRelativePath);
            _props.Add(ContextV2ConfigurationElement._controlFileExtension);
            _props.Add(ContextV2ConfigurationElement._cryptoConfig);
            _props.Add(ContextV2ConfigurationElement._registrationMonitorConfiguration);
            _props.Add(ContextV2ConfigurationElement._transferTemporaryFolder);
        }
        /// <summary>
        /// Rebuilds an element by assigning each stored value through the public setters, which
        /// works because IsReadOnly returns false. Each name read here must have been written by
        /// GetObjectData; otherwise GetString, GetBoolean or GetValue throws
        /// SerializationException.
        /// </summary>
        protected ContextV2ConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            this.Key = info.GetString(ContextV2ConfigurationElement.KeyAttr);
            this.Enabled = info.GetBoolean(ContextV2ConfigurationElement.EnabledAttr);
            this.Name = info.GetString(ContextV2ConfigurationElement.NameAttr);
            this.SourceDirectory = info.GetString(ContextV2ConfigurationElement.SourceFolderAttr);
            // Nested elements come back as objects and are cast to their element types. A null
            // stored for an absent optional element comes back as null.
            this.FileSetConfig = (FilesetV2ConfigurationElement)info.GetValue(ContextV2ConfigurationElement.FileSetAttr,
                typeof(FilesetV2ConfigurationElement));
            this.MaintainRelativePath = info.GetBoolean(ContextV2ConfigurationElement.MaintainRelativePathAttr);
            this.ControlFileExtension = info.GetString(ContextV2ConfigurationElement.ControlFileExtensionAttr);
            this.CryptoConfiguration = (CryptoConfigurationElement)info.GetValue(ContextV2ConfigurationElement.CryptoAttr,
                typeof(CryptoConfigurationElement));
            this.RegistrationMonitorConfiguration = (RegistrationMonitorConfigurationElement)info.GetValue(ContextV2ConfigurationElement.RegistrationMonitorConfigurationAttr,
                typeof(RegistrationMonitorConfigurationElement));
            this.TransferTemporaryFolder = info.GetString(ContextV2ConfigurationElement.TransferTemporaryFolderAttr);
        }

        /// <summary>
        /// Lets GetDefaultContext and any other caller share one definition of the default key.
        /// </summary>
        public static string DefaultKey
        {
            get { return ContextV2ConfigurationElement._defaultKey; }
        }
        /// <summary>
        /// Returns the static set instead of letting the base class build one from the attributes
        /// below. The options from the static constructor therefore decide defaults and required
        /// flags; for example, Key keeps ConfigurationPropertyOptions.None and its GUID default.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Map key within ContextV2ConfigurationElements. The collection compares it ignoring case
        /// in BaseAdd but exactly in GetContext.
        /// </summary>
        [ConfigurationProperty(KeyAttr, IsRequired = true)]
        public string Key
        {
            get { return (string)base[_key]; }
            set { base[_key] = value; }
        }
        [ConfigurationProperty(EnabledAttr, IsRequired = true)]
        public bool Enabled
        {
            get { return (bool)base[_enabled]; }
            set { base[_enabled] = value; }
        }
        [ConfigurationProperty(NameAttr, IsRequired = true)]
        public string Name
        {
            get { return (string)base[_name]; }
            set { base[_name] = value; }
        }
        /// <summary>
        /// Exposed as SourceDirectory but stored under the sourceFolder attribute.
        /// </summary>
        [ConfigurationProperty(SourceFolderAttr, IsRequired = true)]
        public string SourceDirectory
        {
            get { return (string)base[_sourceFolder]; }
            set { base[_sourceFolder] = value; }
        }
        [ConfigurationProperty(FileSetAttr, IsRequired = false)]
        public FilesetV2ConfigurationElement FileSetConfig
        {
            get { return (FilesetV2ConfigurationElement)base[_fileSetConfig]; }
            set { base[_fileSetConfig] = value; }
        }
        [ConfigurationProperty(MaintainRelativePathAttr, IsRequired = false)]
        public bool MaintainRelativePath
        {
            get { return (bool)base[_maintainRelativePath]; }
            set { base[_maintainRelativePath] = value; }
        }
        [ConfigurationProperty(ControlFileExtensionAttr, IsRequired = false)]
        public string ControlFileExtension
        {
            get { return (string)base[_controlFileExtension]; }
            set { base[_controlFileExtension] = value; }
        }
        [ConfigurationProperty(CryptoAttr, IsRequired = true)]
        public CryptoConfigurationElement CryptoConfiguration
        {
            get { return (CryptoConfigurationElement)base[_cryptoConfig]; }
            set { base[_cryptoConfig] = value; }
        }
        [ConfigurationProperty(RegistrationMonitorConfigurationAttr, IsRequired = false)]
        public RegistrationMonitorConfigurationElement RegistrationMonitorConfiguration
        {
            get { return (RegistrationMonitorConfigurationElement)base[_registrationMonitorConfiguration]; }
            set { base[_registrationMonitorConfiguration] = value; }
        }
        [ConfigurationProperty(TransferTemporaryFolderAttr, IsRequired = false)]
        public string TransferTemporaryFolder
        {
            get { return (string)base[_transferTemporaryFolder]; }
            set { base[_transferTemporaryFolder] = value; }
        }
        #endregion

        #region methods

        /// <summary>
        /// Writes every property under its attribute name. The names and the set of values must
        /// stay in step with the serialization constructor, and SerializationInfo.AddValue throws
        /// SerializationException if a name is added twice.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(ContextV2ConfigurationElement.KeyAttr, this.Key);
            info.AddValue(ContextV2ConfigurationElement.EnabledAttr, this.Enabled);
            info.AddValue(ContextV2ConfigurationElement.NameAttr, this.Name);
            info.AddValue(ContextV2ConfigurationElement.SourceFolderAttr, this.SourceDirectory);
            info.AddValue(ContextV2ConfigurationElement.FileSetAttr, this.FileSetConfig);
            info.AddValue(ContextV2ConfigurationElement.MaintainRelativePathAttr, this.MaintainRelativePath);
            info.AddValue(ContextV2ConfigurationElement.ControlFileExtensionAttr, this.ControlFileExtension);
            info.AddValue(ContextV2ConfigurationElement.CryptoAttr, this.CryptoConfiguration);
            info.AddValue(ContextV2ConfigurationElement.RegistrationMonitorConfigurationAttr, this.RegistrationMonitorConfiguration);
            info.AddValue(ContextV2ConfigurationElement.TransferTemporaryFolderAttr, this.TransferTemporaryFolder);
        }

        /// <summary>
        /// Checks to see if the configuration class is ReadOnly
        /// </summary>
        /// <returns></returns>
        public override bool IsReadOnly()
        {
            // Always false, so the base indexer accepts writes even on an element the
            // configuration system has loaded and marked read-only. This includes the writes made
            // by the serialization constructor.
            return false;
        }
        #endregion
    }
}
