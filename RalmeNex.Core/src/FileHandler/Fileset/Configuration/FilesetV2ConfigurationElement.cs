using System;
using System.Configuration;
using System.Runtime.Serialization;

using log4net;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    /// <summary>
    /// FilesetV2ConfigurationElement
    /// </summary>
    [Serializable]
    public class FilesetV2ConfigurationElement : ConfigurationElement, ISerializable
    {
        #region consts
        /// <summary>
        /// The name of the set for this set.
        /// </summary>
        private const string SetNameAttr = "setName";

        /// <summary>
        /// Defines a namespace to a type definition that should be used to handle
        /// this fileset.
        /// </summary>
        private const string HandlerAttr = "handler";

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
        #endregion

        #region fields
        /// <summary>
        /// configuration property handle for setName member
        /// </summary>
        private static ConfigurationProperty _setName;

        /// <summary>
        /// configuration property handle for the handler member
        /// </summary>
        private static ConfigurationProperty _handler;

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
        static FilesetV2ConfigurationElement()
        {
            // Only SetName is required; the V2 element has no SourceDir or SearchSubDirs, and the
            // handler is optional.
            _setName =
                new ConfigurationProperty(
                    SetNameAttr, typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            // The handler is kept as a plain type-name string, and nothing in this class checks
            // that the type exists.
            _handler =
                new ConfigurationProperty(
                    HandlerAttr, typeof(string), null, ConfigurationPropertyOptions.None);
            // An omitted interval is converted from this text to TimeSpan.Zero.
            _fileInterval =
                new ConfigurationProperty(
                    FileIntervalAttr, typeof(TimeSpan), "00:00:00", ConfigurationPropertyOptions.None);
            _includeQualifiers =
                new ConfigurationProperty(IncludesAttr, typeof(QualifierV2ConfigurationElements), null, ConfigurationPropertyOptions.None);
            _excludeQualifiers =
                new ConfigurationProperty(ExcludesAttr, typeof(QualifierV2ConfigurationElements), null, ConfigurationPropertyOptions.None);

            // Only attributes added here are accepted when the config is read; any other attribute
            // is reported as unrecognized.
            _props = new ConfigurationPropertyCollection();
            _props.Add(_setName);
            _props.Add(_handler);
            _props.Add(_fileInterval);
            _props.Add(_includeQualifiers);
            _props.Add(_excludeQualifiers);
        }
        #endregion

        #region constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public FilesetV2ConfigurationElement()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected FilesetV2ConfigurationElement(SerializationInfo info, StreamingContext context)
            : base()
        {
            SetName = info.GetString(SetNameAttr);
            // Handler can come back null because GetObjectData writes it even when it was never
            // set.
            Handler = info.GetString(HandlerAttr);
            FileInterval = (TimeSpan)info.GetValue(FileIntervalAttr, typeof(TimeSpan));
            Includes = (QualifierV2ConfigurationElements)info.GetValue(
                IncludesAttr, typeof(QualifierV2ConfigurationElements));
            Excludes = (QualifierV2ConfigurationElements)info.GetValue(
                ExcludesAttr, typeof(QualifierV2ConfigurationElements));
        }
        #endregion

        #region property
        /// <summary>
        /// Gets the configuration properties of this element.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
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
                return (string)base[_setName];
            }
            set
            {
                base[_setName] = value;
            }

        }

        /// <summary>
        /// Gets or sets the name of a type that can be used to handle
        /// files managed by this fileset.
        /// </summary>
        [ConfigurationProperty("handler", IsRequired = false)]
        public string Handler
        {
            get
            {
                return (string)base[_handler];
            }
            set
            {
                base[_handler] = value;
            }
        }

        /// <summary>
        /// Gets or sets the interval range used to poll the set. This value is stored as a string
        /// in the format D.hh:mm:ss. For example, 1.03:59:05.
        /// </summary>
        [ConfigurationProperty("fileInterval", IsRequired = false)]
        public TimeSpan FileInterval
        {
            get
            {
                return (TimeSpan)base[_fileInterval];
            }
            set
            {
                base[_fileInterval] = value;
            }
        }

        /// <summary>
        /// Gets or sets the qualifiers of the files that are included in this set.
        /// </summary>
        [ConfigurationProperty("includes", IsRequired = false)]
        public QualifierV2ConfigurationElements Includes
        {
            get
            {
                return (QualifierV2ConfigurationElements)base[_includeQualifiers];
            }
            set
            {
                base[_includeQualifiers] = value;
            }
        }

        /// <summary>
        /// Gets or sets the qualifiers of the files that are excluded from this set.
        /// </summary>
        [ConfigurationProperty("excludes", IsRequired = false)]
        public QualifierV2ConfigurationElements Excludes
        {
            get
            {
                return (QualifierV2ConfigurationElements)base[_excludeQualifiers];
            }
            set
            {
                base[_excludeQualifiers] = value;
            }
        }
        #endregion

        #region method - GetObjectData
        /// <summary>
        /// Serialization implementation
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These key names are shared with the deserialization constructor, so renaming one
            // breaks data serialized earlier.
            info.AddValue(SetNameAttr, SetName);
            info.AddValue(HandlerAttr, Handler);
            info.AddValue(FileIntervalAttr, FileInterval);
            info.AddValue(IncludesAttr, Includes);
            info.AddValue(ExcludesAttr, Excludes);
        }
        #endregion

        #region static methods
        /// <summary>
        /// Upgrade
        /// </summary>
        /// <param name="v1"><see cref="FilesetConfigurationElement"/> that needs to be upgraded to version 2.</param>
        /// <returns>FileSetV2ConfigurationElement</returns>
        public static FilesetV2ConfigurationElement Upgrade(FilesetConfigurationElement v1)
        {
            // A null v1 yields an empty element with no SetName, so the required attribute is
            // unset on the result.
            FilesetV2ConfigurationElement result = new FilesetV2ConfigurationElement();

            if (v1 != null)
            {
                result.SetName = v1.SetName;
                // The V1 SourceDir and SearchSubDirs are dropped because V2 has no matching
                // properties.
                result.FileInterval = v1.FileInterval;

                // Only this branch creates a new collection; when v1 has no includes, the result
                // keeps its default collection.
                if (v1.Includes != null)
                {
                    result.Includes = new QualifierV2ConfigurationElements();
                    foreach (QualifierConfigurationElement item in v1.Includes)
                    {
                        // Only FileExtension qualifiers carry over; FileName and FilePath
                        // qualifiers are silently dropped.
                        if (item.QualifierType == QualifierConfigurationElement.QualifierTypes.FileExtension)
                        {
                            QualifierV2ConfigurationElement temp = new QualifierV2ConfigurationElement();
                            // An extension becomes a wildcard pattern, so "pdf" turns into
                            // "*.pdf".
                            temp.Name = String.Format("*.{0}", item.Name);
                            // Two V1 entries that produce the same pattern share one key in the
                            // map collection, so the second add may replace or reject the first.
                            result.Includes.Add(temp);
                        }
                    }
                }

                if (v1.Excludes != null)
                {
                    result.Excludes = new QualifierV2ConfigurationElements();
                    foreach (QualifierConfigurationElement item in v1.Excludes)
                    {
                        // The same rule as for includes: only extension qualifiers become
                        // patterns, and every other type is lost.
                        if (item.QualifierType == QualifierConfigurationElement.QualifierTypes.FileExtension)
                        {
                            QualifierV2ConfigurationElement temp = new QualifierV2ConfigurationElement();
                            temp.Name = String.Format("*.{0}", item.Name);
                            result.Excludes.Add(temp);
                        }
                    }
                }
            }

            return result;
        }
        #endregion

    }
}
