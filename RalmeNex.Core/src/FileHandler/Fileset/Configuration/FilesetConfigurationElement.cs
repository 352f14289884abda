using System;
using System.Configuration;
using System.Runtime.Serialization;

using log4net;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    #region FilesetConfigurationElement

    /// <summary>
    /// Fileset configuration element.
    /// </summary>
    [Serializable]
    public class FilesetConfigurationElement : ConfigurationElement, ISerializable
    {
        /// <summary>
        /// The name of the set for this set.
        /// </summary>
        private const string SetNameAttr = "setName";

        /// <summary>
        /// The directory to watch.
        /// </summary>
        private const string SourceDirAttr = "sourceDir";

        /// <summary>
        /// True = also search subdirectories for SourceDir
        /// False = just SourceDir.
        /// </summary>
        private const string SearchSubDirsAttr = "searchSubDirs";

        /// <summary>
        /// How frequently will this set's filesystem watcher check.
        /// </summary>
        private const string FileIntervalAttr = "fileInterval";

        /// <summary>
        /// These are all the qualifers that identify/include files that are eligible for this configuration set.
        /// </summary>
        private const string IncludesAttr = "includes";

        /// <summary>
        /// These are all the qualifers that identify/exclude files that should NOT be processed for this configuration set.
        /// </summary>
        private const string ExcludesAttr = "excludes";

        /// <summary>
        /// configuration property handle for setName member
        /// </summary>
        private static ConfigurationProperty _setName;

        /// <summary>
        /// configuration property handle for sourceDir member
        /// </summary>
        private static ConfigurationProperty _sourceDir;

        /// <summary>
        /// configuration property handle for searchSubDirs member
        /// </summary>
        private static ConfigurationProperty _searchSubDirs;

        /// <summary>
        /// configuration property handle for fileInterval member
        /// </summary>
        private static ConfigurationProperty _fileInterval;

        /// <summary>
        /// configuration property handle for qualiferElements included
        /// </summary>
        private static ConfigurationProperty _includeQualifiers;

        /// <summary>
        /// configuration property handle for qualiferElements excluded
        /// </summary>
        private static ConfigurationProperty _excludeQualifiers;

        /// <summary>
        /// property collection used by config element
        /// </summary>
        private static ConfigurationPropertyCollection _props;

        /// <summary>
        /// Constructor
        /// </summary>
        static FilesetConfigurationElement()
        {
            // SetName and SourceDir are required; loading a configuration that leaves either one
            // out throws ConfigurationErrorsException.
            _setName =
                new ConfigurationProperty(
                    SetNameAttr, typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            _sourceDir =
                new ConfigurationProperty(
                    SourceDirAttr, typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            // Subdirectories are searched when the attribute is left out, because the default is
            // true.
            _searchSubDirs =
                new ConfigurationProperty(
                    SearchSubDirsAttr, typeof(bool), true, ConfigurationPropertyOptions.None);
            // The default is given as text and is converted to TimeSpan.Zero, which is what an
            // omitted fileInterval yields.
            _fileInterval =
                new ConfigurationProperty(
                    FileIntervalAttr, typeof(TimeSpan), "00:00:00", ConfigurationPropertyOptions.None);
            // With a null default, reading Includes or Excludes when the config leaves them out
            // still returns an empty collection from the configuration system.
            _includeQualifiers =
                new ConfigurationProperty(IncludesAttr, typeof(QualifierConfigurationElements), null, ConfigurationPropertyOptions.None);
            _excludeQualifiers =
                new ConfigurationProperty(ExcludesAttr, typeof(QualifierConfigurationElements), null, ConfigurationPropertyOptions.None);

            // Properties returns this collection, so any attribute that is not added here is
            // rejected as unrecognized when the config is read.
            _props = new ConfigurationPropertyCollection();
            _props.Add(_setName);
            _props.Add(_sourceDir);
            _props.Add(_searchSubDirs);
            _props.Add(_fileInterval);
            _props.Add(_includeQualifiers);
            _props.Add(_excludeQualifiers);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public FilesetConfigurationElement()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected FilesetConfigurationElement(SerializationInfo info, StreamingContext context)
            : base()
        {
            // Each key read here must match a key written in GetObjectData; a missing key throws
            // SerializationException.
            this.SetName = info.GetString(SetNameAttr);
            this.SourceDir = info.GetString(SourceDirAttr);
            this.SearchSubDirs = info.GetBoolean(SearchSubDirsAttr);
            // The interval is stored as a boxed TimeSpan, so it must be read back with GetValue
            // and then unboxed.
            this.FileInterval = (TimeSpan)info.GetValue(FileIntervalAttr, typeof(TimeSpan));
            this.Includes = (QualifierConfigurationElements)info.GetValue(
                IncludesAttr, typeof(QualifierConfigurationElements));
            this.Excludes = (QualifierConfigurationElements)info.GetValue(
                ExcludesAttr, typeof(QualifierConfigurationElements));
        }

        /// <summary>
        /// Gets the configuration properties of this element.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                // One static collection is shared by every instance, so it must never be changed
                // after the static constructor runs.
                return FilesetConfigurationElement._props;
            }
        }

        /// <summary>
        /// Gets or sets the name to use for this set.
        /// </summary>
        [ConfigurationProperty("setName", IsRequired = true)]
        public string SetName
        {
            get
            {
                // The value is read through the property handle rather than the attribute name, so
                // it stays in step with the key in _props.
                return (string)base[FilesetConfigurationElement._setName];
            }
            set
            {
                base[FilesetConfigurationElement._setName] = value;
            }

        }

        /// <summary>
        /// Gets or set the directory this set is watching.
        /// </summary>
        [ConfigurationProperty("sourceDir", IsRequired = true)]
        public string SourceDir
        {
            get
            {
                return (string)base[FilesetConfigurationElement._sourceDir];
            }
            set
            {
                base[FilesetConfigurationElement._sourceDir] = value;
            }
        }

        /// <summary>
        /// Gets or sets the value that determines whether or not subdirectories will also be searched.
        /// </summary>
        [ConfigurationProperty("searchSubDirs", IsRequired = false)]
        public bool SearchSubDirs
        {
            get
            {
                return (bool)base[FilesetConfigurationElement._searchSubDirs];
            }
            set
            {
                base[FilesetConfigurationElement._searchSubDirs] = value;
            }
        }

        /// <summary>
        /// Gets or sets the interval range used to poll SourceDir. This value is stored as a string
        /// in the format D.hh:mm:ss. For example, 1.03:59:05.
        /// </summary>
        [ConfigurationProperty("fileInterval", IsRequired = false)]
        public TimeSpan FileInterval
        {
            get
            {
                // The text "1.03:59:05" reads as 1 day, 3 hours, 59 minutes and 5 seconds.
                return (TimeSpan)base[FilesetConfigurationElement._fileInterval];
            }
            set
            {
                base[FilesetConfigurationElement._fileInterval] = value;
            }
        }

        /// <summary>
        /// Gets or sets the qualifiers of the files in SourceDir that are included in this set.
        /// </summary>
        [ConfigurationProperty("includes", IsRequired = false)]
        public QualifierConfigurationElements Includes
        {
            get
            {
                return (QualifierConfigurationElements)base[FilesetConfigurationElement._includeQualifiers];
            }
            set
            {
                base[FilesetConfigurationElement._includeQualifiers] = value;
            }
        }

        /// <summary>
        /// Gets or sets the qualifiers of the files in SourceDir that are excluded from this set.
        /// </summary>
        [ConfigurationProperty("excludes", IsRequired = false)]
        public QualifierConfigurationElements Excludes
        {
            get
            {
                return (QualifierConfigurationElements)base[FilesetConfigurationElement._excludeQualifiers];
            }
            set
            {
                base[FilesetConfigurationElement._excludeQualifiers] = value;
            }
        }

        /// <summary>
        /// Serialization implementation
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The entries written here define the serialized form and must match the names read in
            // the deserialization constructor.
            info.AddValue(SetNameAttr, this.SetName);
            info.AddValue(SourceDirAttr, this.SourceDir);
            info.AddValue(SearchSubDirsAttr, this.SearchSubDirs);
            info.AddValue(FileIntervalAttr, this.FileInterval);
            // The collection types must be serializable themselves, or serializing this element
            // fails.
            info.AddValue(IncludesAttr, this.Includes);
            info.AddValue(ExcludesAttr, this.Excludes);
        }
    }
    #endregion
}
