using System;
using System.Text;
using System.Configuration;
using System.Runtime.Serialization;
using log4net;

namespace RalmeNex.Administration.Configuration
{
    /// <summary>
    /// Represents the Administration Framework Service's configuration
    /// </summary>
    [Serializable()]
    public class AdministrationConfigurationSection : ConfigurationSection, ISerializable
    {
        private static ILog _log = LogManager.GetLogger(typeof(AdministrationConfigurationSection));
        private const string ServiceNameAttr = "name",
                            ServicesPathAttr = "servicesPath",
                            ReqAuthAttr = "requiresAuthentication",
                            BaseUrlAttr = "baseUrl",
                            SignalingPortAttr = "signalingPort",
                            AutoCreateDestPathsAttr = "autoCreateDestinationPaths",
                            HeartbeatFrequencyAttr = "heartbeatFrequency",
                            MasterUrlAttr = "masterUrl",
                            LocalIdResolverAttr = "localIdResolverType";

        public static readonly string DefaultConfigSectionName = "jaguar.administration",
                                      ConfigSectionSettingName = "jaguar.administration.section";
        /// <summary>
        /// The property collection is shared by all instances and filled once by the static
        /// constructor.
        /// </summary>
        private static ConfigurationPropertyCollection _props = new ConfigurationPropertyCollection();
        private static ConfigurationProperty 
            _serviceName = new ConfigurationProperty(ServiceNameAttr, typeof(string), "New Service", ConfigurationPropertyOptions.None),
            _servicesPath = new ConfigurationProperty(ServicesPathAttr, typeof(string), null, ConfigurationPropertyOptions.None),
            _reqAuth = new ConfigurationProperty(ReqAuthAttr, typeof(bool), false, ConfigurationPropertyOptions.None),
            _baseUrl = new ConfigurationProperty(BaseUrlAttr, typeof(string), "http://+:8080/", ConfigurationPropertyOptions.None),
            _signalingPort = new ConfigurationProperty(SignalingPortAttr, typeof(int), 8081, ConfigurationPropertyOptions.None),
            _autoCreatePaths = new ConfigurationProperty(AutoCreateDestPathsAttr, typeof(bool), false, ConfigurationPropertyOptions.None),
            _heartbeatFreq = new ConfigurationProperty(HeartbeatFrequencyAttr, typeof(TimeSpan), TimeSpan.FromMinutes(5), ConfigurationPropertyOptions.None),
            _masterUrl = new ConfigurationProperty(MasterUrlAttr, typeof(string), string.Empty, ConfigurationPropertyOptions.None),
            _localIdResolver = new ConfigurationProperty(LocalIdResolverAttr, typeof(string), string.Empty, ConfigurationPropertyOptions.None);

        static AdministrationConfigurationSection()
        {
            _props.Add(_serviceName);
            _props.Add(_servicesPath);
            _props.Add(_reqAuth);
            _props.Add(_baseUrl);
            _props.Add(_signalingPort);
            _props.Add(_autoCreatePaths);
            _props.Add(_heartbeatFreq);
            _props.Add(_masterUrl);
            _props.Add(_localIdResolver);
        }
        public AdministrationConfigurationSection() 
            : base() {}
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }
        /// <summary>
        /// The base constructor runs with no serialization data; every property is restored by its
        /// setter.
        /// </summary>
        protected AdministrationConfigurationSection(SerializationInfo info, StreamingContext context)
        {
            this.ServiceName = info.GetString(ServiceNameAttr);
            this.ServicesPath = info.GetString(ServicesPathAttr);
            this.BaseUrl = info.GetString(BaseUrlAttr);
            // These keys differ from the attribute names, so they must stay in step with
            // GetObjectData or deserialization throws for a missing entry.
            this.RequiresAuthentication = info.GetBoolean("reqAuth");
            this.SignalingPort = info.GetInt32(SignalingPortAttr);
            this.AutoCreateDestinationPaths = info.GetBoolean("autoCreatePaths");
            // TimeSpan travels as its tick count, matching GetObjectData.
            this.HeartbeatFrequency = System.TimeSpan.FromTicks(info.GetInt64("heartbeatFreq"));
            this.MasterUrl = info.GetString(MasterUrlAttr);
            this.LocalIdResolverType = info.GetString("localIdResolver");
        }
        /// <summary>
        /// An appSettings entry can redirect the section to another name; a missing or empty entry
        /// uses the default.
        /// </summary>
        public static AdministrationConfigurationSection GetSection()
        {
            // See if we use the default, or an overriden name
            string name = ConfigurationManager.AppSettings[ConfigSectionSettingName];
            if (string.IsNullOrEmpty(name)) name = DefaultConfigSectionName;

            return GetSection(name);
        }
        public static AdministrationConfigurationSection GetSection(string name)
        {
            AdministrationConfigurationSection section
                 = ConfigurationManager.GetSection(name) as AdministrationConfigurationSection;

            // When the section is absent or of another type, a fresh instance with all defaults is
            // returned, so callers never get null.
            if (section == null)
            {
                section = new AdministrationConfigurationSection();
            }

            return section;
        }

        [ConfigurationProperty(ServiceNameAttr, IsRequired = false)]
        public string ServiceName
        {
            get { return (string)base[_serviceName]; }
            set { base[_serviceName] = value; }
        }

        [ConfigurationProperty(ServicesPathAttr, IsRequired = false)]
        public string ServicesPath
        {
            get { return (string)base[_servicesPath]; }
            set { base[_servicesPath] = value; }
        }
        [ConfigurationProperty(BaseUrlAttr, IsRequired = false)]
        public string BaseUrl
        {
            get { return (string)base[_baseUrl]; }
            set { base[_baseUrl] = value; }
        }
        [ConfigurationProperty(ReqAuthAttr, IsRequired = false)]
        public bool RequiresAuthentication
        {
            get { return (bool)base[_reqAuth]; }
            set { base[_reqAuth] = value; }
        }
        [ConfigurationProperty(SignalingPortAttr, IsRequired = false)]
        public int SignalingPort
        {
            get { return (int)base[_signalingPort]; }
            set { base[_signalingPort] = value; }
        }
        [ConfigurationProperty(AutoCreateDestPathsAttr, IsRequired = false)]
        public bool AutoCreateDestinationPaths
        {
            get { return (bool)base[_autoCreatePaths]; }
            set { base[_autoCreatePaths] = value; }
        }
        [ConfigurationProperty(HeartbeatFrequencyAttr, IsRequired = false)]
        public TimeSpan HeartbeatFrequency
        {
            get { return (TimeSpan)base[_heartbeatFreq]; }
            set { base[_heartbeatFreq] = value; }
        }
        [ConfigurationProperty(MasterUrlAttr, IsRequired = false)]
        public string MasterUrl
        {
            get { return (string)base[_masterUrl]; }
            set { base[_masterUrl] = value; }
        }
        [ConfigurationProperty(LocalIdResolverAttr, IsRequired=false)]
        public string LocalIdResolverType
        {
            get { return (string)base[_localIdResolver]; }
            set { base[_localIdResolver] = value; }
        }

        /// <summary>
        /// Retrieve an Url 
        /// </summary>
        /// <returns>A string representing a 'signaling' URL that will be used to login to the service for the purpose
        /// of requesting information.</returns>
        public string GetSignalingUrl()
        {
            int i = this.BaseUrl.LastIndexOf(':');
            return String.Format("{0}:{1}/", this.BaseUrl.Substring(0, i), this.SignalingPort);
        }

        #region ISerializable implementation

        /// <summary>
        /// Entry names and order of value types must stay matched with the serialization
        /// constructor.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(ServiceNameAttr, this.ServiceName);
            info.AddValue(ServicesPathAttr, this.ServicesPath);
            info.AddValue(BaseUrlAttr, this.BaseUrl);
            info.AddValue("reqAuth", this.RequiresAuthentication);
            info.AddValue(SignalingPortAttr, this.SignalingPort);
            info.AddValue("autoCreatePaths", this.AutoCreateDestinationPaths);
            info.AddValue("heartbeatFreq", this.HeartbeatFrequency.Ticks);
            info.AddValue(MasterUrlAttr, this.MasterUrl);
            info.AddValue("localIdResolver", this.LocalIdResolverType);
        }
        #endregion
    }
}
