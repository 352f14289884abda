/*
 * Wraps a single file server element in a configuration section and offers static lookups that
 * find the section by a name that can be overridden through appSettings. GetSection() resolves
 * that name, then GetSection(name) asks ConfigurationManager for it and substitutes an empty
 * section when none of this type is found, so callers get an instance rather than null. The
 * section serializes its one child under the "fileServer" key, in the same way
 * FileServerConfigurationElement serializes its values.
 */
using RalmeNex.Transfer.FileServer.Configuration;
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable()]
    public class FileServerConfigurationSection : ConfigurationSection, ISerializable
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileServerConfigurationSection));

        const string FileServerConfigAttr = "fileServer";

        /// <summary>
        /// Used when the appSettings entry named by ConfigSectionSettingName is missing or empty.
        /// </summary>
        public static readonly string DefaultConfigSectionName = "ralmenex.fileserver";
        /// <summary>
        /// An appSettings key whose value, when present, names the section to read instead of the
        /// default; for example a value of "myapp.fs" makes GetSection() look up "myapp.fs".
        /// </summary>
        public static readonly string ConfigSectionSettingName = "ralmenex.fileserver.section";

        private static ConfigurationPropertyCollection _props;
        private static ConfigurationProperty _fileServerConfig;

        static FileServerConfigurationSection()
        {
            _props = new ConfigurationPropertyCollection();
            _fileServerConfig = new ConfigurationProperty(FileServerConfigAttr, typeof(FileServerConfigurationElement), null, ConfigurationPropertyOptions.None);

            _props.Add(_fileServerConfig);
        }

        /// <summary>
        /// Empty ctor for tests
        /// </summary>
        public FileServerConfigurationSection()
            : base()
        {
        }

        /// <summary>
        /// Serialization ctor.  Somewhere in the hierarchy, this is required.
        /// Use it, if needed.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected FileServerConfigurationSection(SerializationInfo info, StreamingContext context)
        {
            FileServerConfig = (FileServerConfigurationElement)info.GetValue(FileServerConfigAttr, typeof(FileServerConfigurationElement));
        }

        /// <summary>
        /// Configuration section for the File Server application.
        /// </summary>
        /// <returns></returns>
        public static FileServerConfigurationSection GetSection()
        {
            string sectionName = System.Configuration.ConfigurationManager.AppSettings[ConfigSectionSettingName];
            // An empty value is treated like a missing key, so the default name applies.
            if (string.IsNullOrEmpty(sectionName)) sectionName = DefaultConfigSectionName;

            return GetSection(sectionName);
        }

        /// <summary>
        /// Configuration section for the File Server application.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static FileServerConfigurationSection GetSection(string name)
        {
            // The as cast yields null both when no section has that name and when a section with
            // that name is handled by another type; both cases fall through to the empty section
            // below.
            FileServerConfigurationSection section = System.Configuration.ConfigurationManager.GetSection(name) as FileServerConfigurationSection;

            if (section == null)
            {
                // Callers can rely on a non-null result, but this fresh section is not tied to any
                // configuration file.
                section = new FileServerConfigurationSection();
            }

            return section;
        }

        /// <summary>
        /// Configuration required for the File Server application.
        /// </summary>
        [ConfigurationProperty(FileServerConfigAttr, IsRequired = false)]
        public FileServerConfigurationElement FileServerConfig
        {
            get { return ((FileServerConfigurationElement)base[_fileServerConfig]); }
            set { base[_fileServerConfig] = value; }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(FileServerConfigAttr, FileServerConfig);
        }

        /// <summary>
        /// Returning false lets the setters change a section loaded through ConfigurationManager,
        /// which the base class otherwise reports as read-only.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }

    } // end class FileServerConfigurationSection

} // end namespace RalmeNex.Transfer.FileServer.Configuration
