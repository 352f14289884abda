using System;
using System.Configuration;

using log4net;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    /// <summary>
    /// Qualifier configuration element.
    /// </summary>
    [Obsolete("Use QualifierV2ConfigurationElement instead.")]
    public class QualifierConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// name of attribute in config file
        /// </summary>
        private const string NameAttr = "name";

        /// <summary>
        /// name of attribute in config file
        /// </summary>
        private const string QualifierTypeAttr = "qualifierType";

        /// <summary>
        /// configuration property handle for name member
        /// </summary>
        protected static ConfigurationProperty _name;

        /// <summary>
        /// configuration property handle for qualifierType member
        /// </summary>
        protected static ConfigurationProperty _qualifierType;

        /// <summary>
        /// property collection used by config element
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        /// <summary>
        /// static constructor
        /// </summary>
        static QualifierConfigurationElement()
        {
            _name = new ConfigurationProperty(NameAttr, typeof(string), null, ConfigurationPropertyOptions.None);
            // A custom converter is used so the enum value matches case-insensitively, for example
            // "fileextension".
            _qualifierType = new ConfigurationProperty(
                QualifierTypeAttr,
                typeof(QualifierTypes),
                null,
                new CaseInsensitiveEnumConfigConverter<QualifierTypes>(),
                null,
                ConfigurationPropertyOptions.IsRequired);
            _props = new ConfigurationPropertyCollection();
            _props.Add(_name);
            _props.Add(_qualifierType);
        }

        /// <summary>
        /// Gets collection of configuration element properties
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        /// <summary>
        /// Gets or sets the config element Name.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get
            {
                return (string)base[_name];
            }
            set
            {
                base[_name] = value;
            }
        }

        /// <summary>
        /// Gets or sets the QualifierType of the element.
        /// </summary>
        [ConfigurationProperty("qualifierType", IsRequired = true)]
        public QualifierTypes QualifierType
        {
            get
            {
                // The value is required, so a configuration read from a file always supplies it;
                // an element built in code and left unset yields a null value that fails this
                // unboxing cast.
                return (QualifierTypes)base[_qualifierType];
            }
            set
            {
                base[_qualifierType] = value;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public QualifierConfigurationElement()
            : base()
        {
        }

        /// <summary>
        /// Possible types of the configured Qualifier element.
        /// </summary>
        public enum QualifierTypes : short
        {
            /// <summary>
            /// qualifer is the file name
            /// </summary>
            FileName = 0,

            /// <summary>
            /// qualifer is the file extension
            /// </summary>
            FileExtension,

            /// <summary>
            /// file path
            /// </summary>
            FilePath
        }
    }

    /// <summary>
    /// Converter class that uses the Enum.TryParse method to convert a string to corresponding T enum type.
    /// The TryParse second parameter is set to true in this instance to ensure that it is case insensitive. 
    /// </summary>
    /// <typeparam name="T">the enum type to convert to</typeparam>
    public class CaseInsensitiveEnumConfigConverter<T> : ConfigurationConverterBase
        where T : struct
    {
        /// <summary>
        /// Converts the given string to the enum value, ignoring case.
        /// </summary>     
        /// <param name="context">the type descriptor context</param>
        /// <param name="culture">the culture</param>
        /// <param name="value">the string to convert</param>
        /// <returns>the enum value</returns>
        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            T result;
            // TryParse also accepts numeric strings, so "1" converts to FileExtension, and any
            // number not defined in the enum converts too.
            if (!Enum.TryParse((string)value, true, out result))
            {
                // Any unrecognized text fails here, so a bad qualifierType is reported when the
                // configuration is loaded.
                throw new InvalidOperationException("Invalid enum value");
            }
            return result;
        }
    }
}
