using RalmeNex.Transfer.FileServer.Configuration;
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    /// <summary>
    /// Since we now support multiple instances of FileServer configuration elements,
    /// this will simply hold them.  No other real configuration.
    /// </summary>
    [Serializable()]
    public class FileServerV2ConfigurationSection : ConfigurationSection, ISerializable
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileServerV2ConfigurationSection));

        /// <summary>
        /// The XML element name holding the single file server configuration inside this section.
        /// </summary>
        const string FileServerConfigAttr = "fileServer";

        /// <summary>
        /// This section name is used when the app setting below is missing or empty.
        /// </summary>
        public static readonly string DefaultConfigSectionName = "ralmenex.fileserverV2";
        /// <summary>
        /// An app setting with this key can point to a different section name, so several
        /// configurations can live in one file.
        /// </summary>
        public static readonly string ConfigSectionSettingName = "ralmenex.fileserverV2.section";

        private static ConfigurationPropertyCollection _props;
        private static ConfigurationProperty _fileServerConfig;

        static FileServerV2ConfigurationSection()
        {
            _props = new ConfigurationPropertyCollection();
            _fileServerConfig = new ConfigurationProperty(FileServerConfigAttr, typeof(FileServerV2ConfigurationElement), null, ConfigurationPropertyOptions.None);

            _props.Add(_fileServerConfig);
        }

        /// <summary>
        /// Empty ctor for tests
        /// </summary>
        public FileServerV2ConfigurationSection()
            : base()
        {
        }

        /// <summary>
        /// Serialization ctor.  Somewhere in the hierarchy, this is required.
        /// Use it, if needed.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected FileServerV2ConfigurationSection(SerializationInfo info, StreamingContext context)
        {
            // Must use the same key that GetObjectData writes.
            FileServerConfig = (FileServerV2ConfigurationElement)info.GetValue(FileServerConfigAttr, typeof(FileServerV2ConfigurationElement));
        }

        /// <summary>
        /// Configuration section for the File Server application.
        /// </summary>
        /// <returns></returns>
        public static FileServerV2ConfigurationSection GetSection()
        {
            string sectionName = System.Configuration.ConfigurationManager.AppSettings[ConfigSectionSettingName];
            // Empty and missing settings are treated alike and both fall back to the default name.
            if (string.IsNullOrEmpty(sectionName)) sectionName = DefaultConfigSectionName;

            return GetSection(sectionName);
        }

        /// <summary>
        /// Configuration section for the File Server application.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static FileServerV2ConfigurationSection GetSection(string name)
        {
            // The "as" cast means a section that exists but has another type is treated as
            // missing.
            FileServerV2ConfigurationSection section = System.Configuration.ConfigurationManager.GetSection(name) as FileServerV2ConfigurationSection;

            if (section == null)
            {
                // Callers never receive null. A missing section yields an empty one whose
                // FileServerConfig is unset.
                section = new FileServerV2ConfigurationSection();
            }

            return section;
        }

        /// <summary>
        /// Configuration required for the File Server application.
        /// </summary>
        [ConfigurationProperty(FileServerConfigAttr, IsRequired = false)]
        public FileServerV2ConfigurationElement FileServerConfig
        {
            get { return ((FileServerV2ConfigurationElement)base[_fileServerConfig]); }
            set { base[_fileServerConfig] = value; }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The key must match the one read by the serialization constructor.
            info.AddValue(FileServerConfigAttr, FileServerConfig);
        }

    } // end class FileServerV2ConfigurationSection

} // end namespace RalmeNex.Transfer.FileServer.Configuration
