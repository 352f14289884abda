using System;
using System.Configuration;
using System.Runtime.Serialization;

using log4net;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    #region QualifierV2ConfigurationElement


    /// <summary>
    /// Qualifier configuration element.
    /// </summary>
    [Serializable]
    public class QualifierV2ConfigurationElement : ConfigurationElement, ISerializable
    {
        /// <summary>
        /// name of attribute in config file
        /// </summary>
        private const string NameAttr = "name";

        /// <summary>
        /// configuration property handle for name member
        /// </summary>
        protected static ConfigurationProperty _name;

        /// <summary>
        /// property collection used by config element
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        /// <summary>
        /// Static Constructor
        /// </summary>
        static QualifierV2ConfigurationElement()
        {
            // Name is optional here even though the attribute on the property says required; this
            // property collection is what the configuration system uses.
            _name = new ConfigurationProperty(NameAttr, typeof(string), null, ConfigurationPropertyOptions.None);
            _props = new ConfigurationPropertyCollection();
            // The name is the only attribute, and the parent collection uses it as the key.
            _props.Add(_name);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public QualifierV2ConfigurationElement()
            : base()
        {
        }

        /// <summary>
        /// Deserialize constructor
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected QualifierV2ConfigurationElement(SerializationInfo info, StreamingContext context)
            : base()
        {
            // Reads the single entry written by GetObjectData.
            this.Name = info.GetString(NameAttr);
        }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                // This static collection replaces any attributes discovered by reflection, so only
                // "name" is accepted.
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
        /// Implementation of ISerializable
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the name is serialized, which matches the single key read back in the
            // deserialization constructor.
            info.AddValue(NameAttr, Name);
        }
    }
    #endregion
}
