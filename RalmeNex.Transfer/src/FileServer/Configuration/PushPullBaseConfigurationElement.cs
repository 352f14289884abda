/*
 * Holds the settings that push and pull transfer endpoints share: an enabled flag, a name, a
 * listener URL, two timer intervals, a relative-path flag, a crypto sub-element and a transfer
 * limit. The static addCommonProperties builds one ConfigurationProperty per setting into static
 * fields and appends them to a collection the caller supplies. Every typed accessor reads and
 * writes through those static fields, so that method must have run before any accessor is used.
 * The same keys drive binary serialization both ways, through GetObjectData and the protected
 * deserializing constructor.
 */
using RalmeNex.Crypto.Configuration;
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable]
    public class PushPullBaseConfigurationElement : ConfigurationElement, ISerializable
    {
        /// <summary>
        /// These names serve both as configuration attribute names and as SerializationInfo keys.
        /// The string literals in the ConfigurationProperty attributes on the accessors repeat them
        /// and need to stay in step.
        /// </summary>
        private const string EnabledAttr = "enabled";
        private const string ListenerUrlAttr = "listenerUrl";
        protected const string FileSetAttr = "fileSet";
        private const string TimerIntervalAttr = "timerInterval";
        private const string NameAttr = "name";
        private const string RegistrationTimerIntervalAttr = "registrationTimerInterval";
        private const string MaintainRelativePathAttr = "maintainRelativePath";
        private const string CryptoAttr = "cryptoConfiguration";
        private const string MaxConcurrentTransfersAttr = "maxConcurrentTransfers";

        /// <summary>
        /// These fields are static, so every instance and every derived class shares one set of
        /// descriptors. Each call to addCommonProperties replaces them with new objects.
        /// </summary>
        protected static ConfigurationProperty _enabled;
        protected static ConfigurationProperty _name;
        protected static ConfigurationProperty _listenerUrl;
        protected static ConfigurationProperty _fileSetConfig;
        protected static ConfigurationProperty _timerInterval;
        protected static ConfigurationProperty _registrationTimerInterval;
        protected static ConfigurationProperty _maintainRelativePath;
        protected static ConfigurationProperty _cryptoConfig;
        protected static ConfigurationProperty _maxConcurrentTransfers;

        public PushPullBaseConfigurationElement()
        {
        }

        /// <summary>
        /// Creates the descriptors and appends them to props without creating or keeping the
        /// collection, so the caller owns it and decides which other properties sit alongside
        /// these.
        /// </summary>
        protected static void addCommonProperties(ConfigurationPropertyCollection props)
        {
            _enabled = new ConfigurationProperty(
                EnabledAttr,
                typeof(bool),
                false,
                ConfigurationPropertyOptions.IsRequired);

            // The GUID default is generated once per call, not once per element. Every element
            // that falls back on the default after that call reports the same name, although
            // IsRequired means configuration normally supplies one.
            _name = new ConfigurationProperty(
                NameAttr,
                typeof(string),
                Guid.NewGuid().ToString(),
                ConfigurationPropertyOptions.IsRequired);

            _listenerUrl = new ConfigurationProperty(
                ListenerUrlAttr,
                typeof(string),
                "http://localhost:8001/",
                ConfigurationPropertyOptions.IsRequired);

            // TimeSpan.Parse("00:01:00") gives a default of one minute. The registration interval
            // below parses "04:00:00" as four hours.
            _timerInterval = new ConfigurationProperty(
                TimerIntervalAttr,
                typeof(System.TimeSpan),
                TimeSpan.Parse("00:01:00"),
                ConfigurationPropertyOptions.None);

            _registrationTimerInterval = new ConfigurationProperty(
                RegistrationTimerIntervalAttr,
                typeof(System.TimeSpan),
                TimeSpan.Parse("04:00:00"),
                ConfigurationPropertyOptions.None);

            _maintainRelativePath = new ConfigurationProperty(
                MaintainRelativePathAttr,
                typeof(bool),
                true,
                ConfigurationPropertyOptions.None);

            // Marked required with a null default, so the crypto sub-element is expected to be
            // present in configuration.
            _cryptoConfig = new ConfigurationProperty(
                CryptoAttr,
                typeof(CryptoConfigurationElement),
                null,
                ConfigurationPropertyOptions.IsRequired);

            _maxConcurrentTransfers = new ConfigurationProperty(
                MaxConcurrentTransfersAttr,
                typeof(int),
                5,
                ConfigurationPropertyOptions.None);

            props.Add(_enabled);
            props.Add(_name);
            props.Add(_listenerUrl);
            props.Add(_timerInterval);
            props.Add(_registrationTimerInterval);
            props.Add(_maintainRelativePath);
            props.Add(_cryptoConfig);
            props.Add(_maxConcurrentTransfers);
        }

        /// <summary>
        /// Rebuilds the element by pushing each stored value through the public setters into the
        /// ConfigurationElement store, so Name passes through ProcessExpression again on the way
        /// in. SerializationInfo throws SerializationException for a missing key, so the data must
        /// hold all eight entries that GetObjectData writes.
        /// </summary>
        protected PushPullBaseConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            this.Enabled = info.GetBoolean(EnabledAttr);

            this.Name = info.GetString(NameAttr);

            this.ListenerUrl = info.GetString(ListenerUrlAttr);

            this.TimerInterval = (TimeSpan)info.GetValue(TimerIntervalAttr, typeof(TimeSpan));

            this.RegistrationTimerInterval = (TimeSpan)info.GetValue(RegistrationTimerIntervalAttr, typeof(TimeSpan));

            this.MaintainRelativePath = info.GetBoolean(MaintainRelativePathAttr);

            // The crypto sub-element round-trips as a whole object, so CryptoConfigurationElement
            // must itself be serializable by the formatter in use.
            this.CryptoConfiguration = (CryptoConfigurationElement)info.GetValue(CryptoAttr, typeof(CryptoConfigurationElement));

            this.MaxConcurrentTransfers = info.GetInt32(MaxConcurrentTransfersAttr);
        }

        [ConfigurationProperty("enabled", IsRequired = true)]
        public bool Enabled
        {
            get
            {
                return (bool)base[_enabled];
            }
            set
            {
                base[_enabled] = value;
            }
        }

        /// <summary>
        /// Both accessors pass the value through ReplacementExpression.ProcessExpression with a
        /// null second argument. The stored value has therefore been processed once already, and
        /// each read processes it again.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true)]
        public String Name
        {
            get
            {
                return RalmeNex.Text.ReplacementExpression.ProcessExpression((string)base[_name], null);
            }
            set
            {
                string mappedString = RalmeNex.Text.ReplacementExpression.ProcessExpression(value, null);

                base[_name] = mappedString;
            }
        }

        [ConfigurationProperty("listenerUrl", IsRequired = true)]
        public String ListenerUrl
        {
            get
            {
                return (string)base[_listenerUrl];
            }
            set
            {
                base[_listenerUrl] = value;
            }
        }

        [ConfigurationProperty("timerInterval", IsRequired = false)]
        public TimeSpan TimerInterval
        {
            get
            {
                return (TimeSpan)base[_timerInterval];
            }
            set
            {
                base[_timerInterval] = value;
            }
        }

        [ConfigurationProperty("registrationTimerInterval", IsRequired = false)]
        public TimeSpan RegistrationTimerInterval
        {
            get
            {
                return (TimeSpan)base[_registrationTimerInterval];
            }
            set
            {
                base[_registrationTimerInterval] = value;
            }
        }

        [ConfigurationProperty("maintainRelativePath", IsRequired = false)]
        public bool MaintainRelativePath
        {
            get
            {
                return (bool)base[_maintainRelativePath];
            }
            set
            {
                base[_maintainRelativePath] = value;
            }
        }

        [ConfigurationProperty("cryptoConfiguration", IsRequired = true)]
        public CryptoConfigurationElement CryptoConfiguration
        {
            get
            {
                return (CryptoConfigurationElement)base[_cryptoConfig];
            }
            set
            {
                base[_cryptoConfig] = value;
            }
        }

        [ConfigurationProperty("maxConcurrentTransfers", IsRequired = false)]
        public int MaxConcurrentTransfers
        {
            get
            {
                return (int)base[_maxConcurrentTransfers];
            }
            set
            {
                base[_maxConcurrentTransfers] = value;
            }
        }

        /// <summary>
        /// This method is protected virtual so a derived class can override it to add its own
        /// entries. An override should call this one to keep the eight entries the deserializing
        /// constructor reads.
        /// </summary>
        protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(EnabledAttr, this.Enabled);

            info.AddValue(NameAttr, this.Name);

            info.AddValue(ListenerUrlAttr, this.ListenerUrl);

            info.AddValue(TimerIntervalAttr, this.TimerInterval);

            info.AddValue(RegistrationTimerIntervalAttr, this.RegistrationTimerInterval);

            info.AddValue(MaintainRelativePathAttr, this.MaintainRelativePath);

            info.AddValue(CryptoAttr, this.CryptoConfiguration);

            info.AddValue(MaxConcurrentTransfersAttr, this.MaxConcurrentTransfers);
        }

        /// <summary>
        /// The explicit interface implementation rejects a null info before delegating to the
        /// virtual method. Callers going through ISerializable therefore reach any override.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            GetObjectData(info, context);
        }

        /// <summary>
        /// Returning false keeps the element writable, which every setter here depends on, because
        /// ConfigurationElement refuses writes to a read-only element. This holds even for elements
        /// loaded from a configuration file.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
