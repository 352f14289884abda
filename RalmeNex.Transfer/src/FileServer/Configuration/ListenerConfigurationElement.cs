/*
 * Holds eight listener settings in one flat configuration element: an enabled flag, a base URL, a
 * push drop folder, a pull flag, an audit flag and folder, a control file extension and a flag for
 * creating destination paths. Static ConfigurationProperty objects built once in the static
 * constructor back typed properties that read and write through the base indexer. Properties hands
 * that fixed set to the configuration system. GetObjectData and the protected serialization
 * constructor carry the eight values under their attribute names.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    /// <summary>
    /// Obsolete is applied without its error flag, so code that references this type still builds.
    /// ListenerV2ConfigurationElement keeps a contexts collection in place of the drop folder and
    /// control file extension held here.
    /// </summary>
    [Serializable]
    [Obsolete("Use ListenerV2ConfigurationElement instead.")]
    public class ListenerConfigurationElement : ConfigurationElement, ISerializable
    {
        #region fields

        /// <summary>
        /// Descriptors shared by all instances. The base indexer uses them as keys for each
        /// instance's values.
        /// </summary>
        protected static ConfigurationProperty _enabled;
        protected static ConfigurationProperty _baseURL;
        protected static ConfigurationProperty _allowPullFiles;
        protected static ConfigurationProperty _pushFileDropFolder;
        protected static ConfigurationProperty _audit;
        protected static ConfigurationProperty _auditDir;
        protected static ConfigurationProperty _controlFileExtension;
        protected static ConfigurationProperty _autoCreateDestinationPaths;
        /// <summary>
        /// Attribute names, reused as SerializationInfo names by GetObjectData and the
        /// serialization constructor.
        /// </summary>
        private const string EnabledAttr = "enabled";
		private const string BaseUrlAttr = "baseUrl";		
		private const string AllowPullFilesAttr = "allowPullFiles";
		private const string PushFileDropFolderAttr = "pushFileDropFolder";
		private const string AuditAttr = "audit";
		private const string AuditDirAttr = "auditDir";
        private const string ControlFileExtensionAttr = "controlFileExtension";
        private const string AutoCreateDestinationPathsAttr = "autoCreateDestinationPaths";

        protected static ConfigurationPropertyCollection _props;

        #endregion

        #region constructors

        public ListenerConfigurationElement()
        {
        }
        /// <summary>
        /// Runs once before first use of the type and fills _props before Properties can be read.
        /// </summary>
        static ListenerConfigurationElement()
        {
            _enabled = new ConfigurationProperty(ListenerConfigurationElement.EnabledAttr,
                typeof(bool), false, ConfigurationPropertyOptions.IsRequired);
            // Default base URL used when the attribute is absent. The option still marks baseUrl
            // as required.
            _baseURL = new ConfigurationProperty(ListenerConfigurationElement.BaseUrlAttr,
                typeof(string), "http://+:8001/", ConfigurationPropertyOptions.IsRequired);
            // Relative defaults for the drop folder and, below, the audit folder; nothing here
            // resolves them to absolute paths.
            _pushFileDropFolder = new ConfigurationProperty(ListenerConfigurationElement.PushFileDropFolderAttr,
                typeof(string), @"./DropFolder", ConfigurationPropertyOptions.None);
            _allowPullFiles = new ConfigurationProperty(ListenerConfigurationElement.AllowPullFilesAttr,
                typeof(bool), false, ConfigurationPropertyOptions.None);
            _audit = new ConfigurationProperty(ListenerConfigurationElement.AuditAttr,
                typeof(bool), false, ConfigurationPropertyOptions.None);
            _auditDir = new ConfigurationProperty(ListenerConfigurationElement.AuditDirAttr,
                typeof(string), @"audits", ConfigurationPropertyOptions.None);
            _controlFileExtension = new ConfigurationProperty(ListenerConfigurationElement.ControlFileExtensionAttr,
                typeof(string), string.Empty, ConfigurationPropertyOptions.None);
            _autoCreateDestinationPaths = new ConfigurationProperty(ListenerConfigurationElement.AutoCreateDestinationPathsAttr,
                typeof(bool), false, ConfigurationPropertyOptions.None);

            // Every descriptor created above must be registered here, or the configuration system
            // will not recognise that attribute.
            _props = new ConfigurationPropertyCollection();
            _props.Add(ListenerConfigurationElement._enabled);            
            _props.Add(ListenerConfigurationElement._pushFileDropFolder);            
            _props.Add(ListenerConfigurationElement._baseURL);            
			_props.Add(ListenerConfigurationElement._allowPullFiles);
            _props.Add(ListenerConfigurationElement._audit);
            _props.Add(ListenerConfigurationElement._auditDir);
            _props.Add(ListenerConfigurationElement._controlFileExtension);
            _props.Add(ListenerConfigurationElement._autoCreateDestinationPaths);
        }
        /// <summary>
        /// Restores the eight values under the same names GetObjectData wrote. A missing name makes
        /// GetString or GetBoolean throw SerializationException.
        /// </summary>
        protected ListenerConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            this.Enabled = info.GetBoolean(ListenerConfigurationElement.EnabledAttr);
            this.BaseUrl = info.GetString(ListenerConfigurationElement.BaseUrlAttr);
            this.PushFileDropDirectory = info.GetString(ListenerConfigurationElement.PushFileDropFolderAttr);
            this.AllowPullFiles = info.GetBoolean(ListenerConfigurationElement.AllowPullFilesAttr);
            this.Audit = info.GetBoolean(ListenerConfigurationElement.AuditAttr);
            this.AuditDir = info.GetString(ListenerConfigurationElement.AuditDirAttr);
            this.ControlFileExtension = info.GetString(ListenerConfigurationElement.ControlFileExtensionAttr);
            this.AutoCreateDestinationPaths = info.GetBoolean(ListenerConfigurationElement.AutoCreateDestinationPathsAttr);
        }

        /// <summary>
        /// Returns the static set, so the options from the static constructor, not the attribute
        /// arguments on the properties, decide defaults and required flags.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties {
            get { return _props; }
        }
        #endregion

        #region Properties
        [ConfigurationProperty(EnabledAttr, IsRequired = true)]
        public bool Enabled
        {
            get { return (bool)base[_enabled]; }
            set { base[_enabled] = value; }
        }
        [ConfigurationProperty(BaseUrlAttr, IsRequired = true)]
        public string BaseUrl
        {
            get { return (string)base[_baseURL]; }
            set { base[_baseURL] = value; }
        }
        /// <summary>
        /// Exposed as PushFileDropDirectory but stored under the pushFileDropFolder attribute.
        /// </summary>
        [ConfigurationProperty(PushFileDropFolderAttr, IsRequired = false)]
        public string PushFileDropDirectory
        {
            get { return (string)base[_pushFileDropFolder]; }
            set { base[_pushFileDropFolder] = value; }
        }
        [ConfigurationProperty(AllowPullFilesAttr, IsRequired = false)]
        public bool AllowPullFiles
        {
            get { return (bool)base[_allowPullFiles]; }
            set { base[_allowPullFiles] = value; }
        }
        [ConfigurationProperty(AuditAttr, IsRequired = false)]
        public bool Audit
        {
            get { return (bool)base[_audit]; }
            set { base[_audit] = value; }
        }
        [ConfigurationProperty(AuditDirAttr, IsRequired = false)]
        public string AuditDir
        {
            get { return (string)base[_auditDir]; }
            set { base[_auditDir] = value; }
        }
        [ConfigurationProperty(ControlFileExtensionAttr, IsRequired = false)]
        public string ControlFileExtension
        {
            get { return (string)base[_controlFileExtension]; }
            set { base[_controlFileExtension] = value; }
        }
        [ConfigurationProperty(AutoCreateDestinationPathsAttr, IsRequired = false)]
        public bool AutoCreateDestinationPaths
        {
            get { return (bool)base[_autoCreateDestinationPaths]; }
            set { base[_autoCreateDestinationPaths] = value; }
        }

        #endregion

        #region methods

        /// <summary>
        /// Virtual, so a derived element can add its own values after calling this one. Any name it
        /// adds must differ from these eight, because SerializationInfo.AddValue throws
        /// SerializationException on a repeated name.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(ListenerConfigurationElement.EnabledAttr, this.Enabled);
            info.AddValue(ListenerConfigurationElement.BaseUrlAttr, this.BaseUrl);
            info.AddValue(ListenerConfigurationElement.PushFileDropFolderAttr, this.PushFileDropDirectory);
            info.AddValue(ListenerConfigurationElement.AllowPullFilesAttr, this.AllowPullFiles);
            info.AddValue(ListenerConfigurationElement.AuditAttr, this.Audit);
            info.AddValue(ListenerConfigurationElement.AuditDirAttr, this.AuditDir);
            info.AddValue(ListenerConfigurationElement.ControlFileExtensionAttr, this.ControlFileExtension);
            info.AddValue(ListenerConfigurationElement.AutoCreateDestinationPathsAttr, this.AutoCreateDestinationPaths);
        }

        #endregion
    }
}
