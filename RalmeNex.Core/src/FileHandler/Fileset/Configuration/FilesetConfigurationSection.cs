using System;
using System.Configuration;

using log4net;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    #region FilesetConfigurationSection

    /// <summary>
    /// Configuration section that holds the fileset configuration element,
    /// which defines the SourceDir to be watched and the files that are
    /// included in or excluded from the set.
    /// </summary>
    public class FilesetConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// name of attribute in config file
        /// </summary>
        private const string FileSetAttr = "fileSetConfig";
        /// <summary>
        /// This name is also the appSettings key that can point to a section with a different name.
        /// </summary>
        public static readonly string DefaultConfigSectionName = "ralmenex.FileSet";

        /// <summary>
        /// configuration property handle for fileSetConfig member
        /// </summary>
        private static ConfigurationProperty _fileSetConfig;

        /// <summary>
        /// property collection used by config element
        /// </summary>
        private static ConfigurationPropertyCollection _props;

        /// <summary>
        /// static constructor
        /// </summary>
        static FilesetConfigurationSection()
        {
            // The fileSetConfig element is required, so a section without it fails when it is
            // loaded.
            _fileSetConfig =
                new ConfigurationProperty(
                    FileSetAttr, typeof(FilesetConfigurationElement), null, ConfigurationPropertyOptions.IsRequired);
            _props = new ConfigurationPropertyCollection();
            _props.Add(_fileSetConfig);
        }

        /// <summary>
        /// constructor
        /// </summary>
        public FilesetConfigurationSection()
            : base()
        {
        }

        /// <summary>
        /// gets collection of configuration element properties
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return FilesetConfigurationSection._props;
            }
        }

        /// <summary>
        /// Get the FilesetConfigurationSection
        /// </summary>
        /// <returns>FilesetConfigurationSection</returns>
        public static FilesetConfigurationSection GetSection()
        {
            // An appSettings entry lets one deployment switch which section is used without
            // changing code.
            string customSectionName = ConfigurationManager.AppSettings[DefaultConfigSectionName];

            // Both a missing value and an empty value fall back to the default section name.
            if (string.IsNullOrEmpty(customSectionName))
                return GetSection(DefaultConfigSectionName);
            else
                return GetSection(customSectionName);
        }

        /// <summary>
        /// Get a specifically named FilesetConfigurationSection
        /// </summary>
        /// <param name="name">Section name</param>
        /// <returns>FilesetConfigurationSection</returns>
        public static FilesetConfigurationSection GetSection(String name)
        {
            // The soft cast returns null both when the section is missing and when it has a
            // different type, so callers must check for null.
            return ConfigurationManager.GetSection(name) as FilesetConfigurationSection;
        }

        /// <summary>
        /// Gets or sets the FilesetConfigurationElement within the FilesetConfigurationSection
        /// </summary>
        [ConfigurationProperty("fileSetConfig", IsRequired = true)]
        public FilesetConfigurationElement FilesetConfig
        {
            get
            {
                return (FilesetConfigurationElement)base[FilesetConfigurationSection._fileSetConfig];
            }
            set
            {
                base[FilesetConfigurationSection._fileSetConfig] = value;
            }
        }
    }
    #endregion
}
