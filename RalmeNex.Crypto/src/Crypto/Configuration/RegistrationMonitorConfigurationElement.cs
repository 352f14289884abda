/*
 * Configures a registration monitor by adding two file-path settings, an expected-registrations
 * file and an active-registrations file, to what MonitorBaseConfigurationElement supplies. The
 * static constructor fills a shared property collection, which Properties hands to the
 * configuration system. Binary serialization is layered: the base type's constructor and
 * GetObjectData handle its values first, then this type adds its two paths. Both directions use
 * the same attribute-name keys.
 */
using System;
using System.Text;
using System.Configuration;
using System.Runtime.Serialization;
using RalmeNex.Configuration;

namespace RalmeNex.Crypto.Configuration
{
    [Serializable]
    public class RegistrationMonitorConfigurationElement : MonitorBaseConfigurationElement, ISerializable
    {
        protected static ConfigurationPropertyCollection _props;
        private const string ExpectedRegistrationsFileAttr = "expectedRegistrationsFile";
        private const string ActiveRegistrationsFileAttr = "activeRegistrationsFile";
        protected static ConfigurationProperty _expectedRegistrationsFile;
        protected static ConfigurationProperty _activeRegistrationsFile;

        public RegistrationMonitorConfigurationElement()
        {
        }

        static RegistrationMonitorConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();
            // addCommonProperties receives the collection before the two path properties are
            // added. Everything the configuration system sees for this element therefore comes
            // from this one collection.
            addCommonProperties(_props);
            // Both defaults are relative paths, which .NET file APIs resolve against the process's
            // current directory.
            _expectedRegistrationsFile = new ConfigurationProperty(ExpectedRegistrationsFileAttr, typeof(string), @".\ExpectedRegistrationsFile.txt", ConfigurationPropertyOptions.IsRequired);
            _activeRegistrationsFile = new ConfigurationProperty(ActiveRegistrationsFileAttr, typeof(string), @".\ActiveRegistrationsFile.txt", ConfigurationPropertyOptions.IsRequired);

            _props.Add(_expectedRegistrationsFile);
            _props.Add(_activeRegistrationsFile);
        }

        protected RegistrationMonitorConfigurationElement(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The base constructor has already restored its own values. These keys must match the
            // ones GetObjectData below writes.
            this.ExpectedRegistrationsFile = info.GetString(ExpectedRegistrationsFileAttr);
            this.ActiveRegistrationsFile = info.GetString(ActiveRegistrationsFileAttr);
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        [ConfigurationProperty(ExpectedRegistrationsFileAttr, IsRequired = true)]
        public string ExpectedRegistrationsFile
        {
            get { return (string)this[_expectedRegistrationsFile]; }
            set { this[_expectedRegistrationsFile] = value; }
        }

        [ConfigurationProperty(ActiveRegistrationsFileAttr, IsRequired = true)]
        public string ActiveRegistrationsFile
        {
            get { return (string)this[_activeRegistrationsFile]; }
            set { this[_activeRegistrationsFile] = value; }
        }

        protected override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(ExpectedRegistrationsFileAttr, ExpectedRegistrationsFile);
            info.AddValue(ActiveRegistrationsFileAttr, ActiveRegistrationsFile);
        }

        #region ISerializable Members

        /// <summary>
        /// The formatter calls this explicit interface member. After a null check it forwards to
        /// the virtual protected method, so a subclass that overrides that method still has its
        /// data written.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            GetObjectData(info, context);
        }

        #endregion
    }
}
