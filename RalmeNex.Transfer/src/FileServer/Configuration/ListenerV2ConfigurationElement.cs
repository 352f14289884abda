/*
 * Describes a listener as an enabled flag, a base URL and audit settings, plus a contexts child
 * collection of ContextV2ConfigurationElement entries. Folder-level settings therefore sit on each
 * context rather than on the listener. The static constructor builds the five
 * ConfigurationProperty objects once, Properties returns them, and the typed properties read and
 * write through the base indexer. GetObjectData and the protected serialization constructor carry
 * the five values under their attribute names, with the contexts collection stored as a single
 * object.
 */
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [System.Serializable]
    public class ListenerV2ConfigurationElement : ConfigurationElement, ISerializable
    {
        #region fields

        private const string EnabledAttr = "enabled";
        private const string BaseUrlAttr = "baseUrl";
        private const string AuditAttr = "audit";
        private const string AuditDirAttr = "auditDir";
        /// <summary>
        /// Attribute names, also used as SerializationInfo names. contexts names the child
        /// collection element.
        /// </summary>
        private const string ContextsAttr = "contexts";

        protected static ConfigurationProperty _enabled;
        protected static ConfigurationProperty _baseURL;
        protected static ConfigurationProperty _audit;
        protected static ConfigurationProperty _auditDir;
        protected static ConfigurationProperty _contexts;
        
        protected static ConfigurationPropertyCollection _props;

        #endregion

        #region constructors

        public ListenerV2ConfigurationElement()
        {
        }
        static ListenerV2ConfigurationElement()
        {
            _enabled = new ConfigurationProperty(ListenerV2ConfigurationElement.EnabledAttr,
                typeof(bool), false, ConfigurationPropertyOptions.IsRequired);
            // Same default base URL as ListenerConfigurationElement, and likewise marked required.
            _baseURL = new ConfigurationProperty(ListenerV2ConfigurationElement.BaseUrlAttr,
                typeof(string), "http://+:8001/", ConfigurationPropertyOptions.IsRequired);
            _audit = new ConfigurationProperty(ListenerV2ConfigurationElement.AuditAttr,
                typeof(bool), false, ConfigurationPropertyOptions.None);
            _auditDir = new ConfigurationProperty(ListenerV2ConfigurationElement.AuditDirAttr,
                typeof(string), @"audits", ConfigurationPropertyOptions.None);
            // Typed as ContextV2ConfigurationElements, so each <context> inside it becomes a
            // ContextV2ConfigurationElement keyed by its key attribute.
            _contexts = new ConfigurationProperty(ListenerV2ConfigurationElement.ContextsAttr,
                typeof(ContextV2ConfigurationElements), null, ConfigurationPropertyOptions.None);

            _props = new ConfigurationPropertyCollection();
            _props.Add(ListenerV2ConfigurationElement._enabled);            
            _props.Add(ListenerV2ConfigurationElement._baseURL);            
            _props.Add(ListenerV2ConfigurationElement._audit);
            _props.Add(ListenerV2ConfigurationElement._auditDir);
            _props.Add(ListenerV2ConfigurationElement._contexts);
        }
        /// <summary>
        /// Restores the five values through the setters, which works because IsReadOnly returns
        /// false. The contexts collection is read back whole as one object.
        /// </summary>
        protected ListenerV2ConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            this.Enabled = info.GetBoolean(ListenerV2ConfigurationElement.EnabledAttr);
            this.BaseUrl = info.GetString(ListenerV2ConfigurationElement.BaseUrlAttr);
            this.Audit = info.GetBoolean(ListenerV2ConfigurationElement.AuditAttr);
            this.AuditDir = info.GetString(ListenerV2ConfigurationElement.AuditDirAttr);
            this.Contexts = (ContextV2ConfigurationElements)info.GetValue(ListenerV2ConfigurationElement.ContextsAttr,
                typeof(ContextV2ConfigurationElements));
        }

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
        /// <summary>
        /// The listener's contexts. Callers select one with GetContext or GetDefaultContext on the
        /// returned collection.
        /// </summary>
        [ConfigurationProperty(ContextsAttr, IsRequired = false)]
        public ContextV2ConfigurationElements Contexts
        {
            get { return (ContextV2ConfigurationElements)base[_contexts]; }
            set { base[_contexts] = value; }
        }
        #endregion

        #region methods

        /// <summary>
        /// Virtual, so a derived listener can append values. Names it adds must differ from these
        /// five, because SerializationInfo.AddValue throws on a repeated name.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(ListenerV2ConfigurationElement.EnabledAttr, this.Enabled);
            info.AddValue(ListenerV2ConfigurationElement.BaseUrlAttr, this.BaseUrl);
            info.AddValue(ListenerV2ConfigurationElement.AuditAttr, this.Audit);
            info.AddValue(ListenerV2ConfigurationElement.AuditDirAttr, this.AuditDir);
            info.AddValue(ListenerV2ConfigurationElement.ContextsAttr, this.Contexts);
        }
        
        /// <summary>
        /// Always false, so the setters, including those called by the serialization constructor,
        /// are not refused on an element the configuration system has loaded.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
        #endregion
    }
}
