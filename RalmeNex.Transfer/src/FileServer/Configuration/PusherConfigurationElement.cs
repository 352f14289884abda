/*
 * Describes one pusher's settings as a configuration element and provides a name-keyed collection
 * of pusher entries for configuration files. The element's static constructor builds nine
 * ConfigurationProperty descriptors once per application domain and stores them in a static
 * collection returned by Properties. The configuration system and the typed accessors therefore
 * work through the same shared descriptors. Binary serialization round-trips the same nine values
 * by their keys through GetObjectData and the protected constructor. The collection class creates,
 * casts and indexes PusherV2ConfigurationElement instances, keyed by their Name.
 */
using RalmeNex.Transfer.FileServer.Configuration;
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable]
    public class PusherConfigurationElement : ConfigurationElement, ISerializable
    {
        /// <summary>
        /// These keys name both the ConfigurationProperty entries and the serialization entries.
        /// The string literals in the attributes on each accessor repeat them and need to stay in
        /// step.
        /// </summary>
        private const string EnabledAttr = "enabled";
        private const string ListenerUrlAttr = "listenerUrl";
        private const string FileSetAttr = "fileSet";
        private const string TimerIntervalAttr = "timerInterval";
        private const string ArchiveDaysAttr = "archiveDays";
        private const string ArchiveDirAttr = "archiveDir";
        private const string NameAttr = "name";
        private const string RegistrationTimerIntervalAttr = "registrationTimerInterval";
        private const string SendRelativePathAttr = "sendRelativePath";

        /// <summary>
        /// These static descriptors are separate from those in PushPullBaseConfigurationElement,
        /// since this class does not derive from it. The static constructor assigns them once.
        /// </summary>
        protected static ConfigurationProperty _enabled;
        protected static ConfigurationProperty _name;
        protected static ConfigurationProperty _listenerUrl;
        protected static ConfigurationProperty _fileSetConfig;
        protected static ConfigurationProperty _timerInterval;
        protected static ConfigurationProperty _archiveDays;
        protected static ConfigurationProperty _archiveDir;
        protected static ConfigurationProperty _registrationTimerInterval;
        protected static ConfigurationProperty _sendRelativePath;

        public PusherConfigurationElement()
        {
        }

        /// <summary>
        /// Runs once before the type is first used, so all pusher elements share these descriptors
        /// and the single collection built at the end.
        /// </summary>
        static PusherConfigurationElement()
        {

            _enabled = new ConfigurationProperty(
                EnabledAttr,
                typeof(bool),
                false,
                ConfigurationPropertyOptions.IsRequired);

            // The GUID default is generated once, here, so every pusher element that omits name
            // reports the same value. Because the property is required, configuration normally
            // supplies a name.
            _name = new ConfigurationProperty(
                NameAttr,
                typeof(string),
                Guid.NewGuid().ToString(),
                ConfigurationPropertyOptions.IsRequired);

            _listenerUrl = new ConfigurationProperty(
                ListenerUrlAttr,
                typeof(string),
                "http://localhost:10001/",
                ConfigurationPropertyOptions.IsRequired);

            _fileSetConfig = new ConfigurationProperty(
                FileSetAttr,
                typeof(RalmeNex.FileHandler.Fileset.Configuration.FilesetConfigurationElement),
                null,
                ConfigurationPropertyOptions.None);

            _timerInterval = new ConfigurationProperty(
                TimerIntervalAttr,
                typeof(System.TimeSpan),
                TimeSpan.Parse("00:01:00"),
                ConfigurationPropertyOptions.None);

            // Archive retention defaults to 0 days. The archive directory defaults to a relative
            // path, so its meaning depends on the current directory whenever it is used as-is.
            _archiveDays = new ConfigurationProperty(
                ArchiveDaysAttr,
                typeof(int),
                0,
                ConfigurationPropertyOptions.None);

            _archiveDir = new ConfigurationProperty(
                ArchiveDirAttr,
                typeof(string),
                @".\Archive",
                ConfigurationPropertyOptions.None);

            _registrationTimerInterval = new ConfigurationProperty(
                RegistrationTimerIntervalAttr,
                typeof(System.TimeSpan),
                TimeSpan.Parse("04:00:00"),
                ConfigurationPropertyOptions.None);

            _sendRelativePath = new ConfigurationProperty(
                SendRelativePathAttr,
                typeof(bool),
                true,
                ConfigurationPropertyOptions.None);

            // The collection is built last, after every descriptor exists, and the Add order below
            // sets the order of properties in it.
            _props = new ConfigurationPropertyCollection();

            _props.Add(_enabled);
            _props.Add(_name);
            _props.Add(_listenerUrl);
            _props.Add(_fileSetConfig);
            _props.Add(_timerInterval);
            _props.Add(_archiveDays);
            _props.Add(_archiveDir);
            _props.Add(_registrationTimerInterval);
            _props.Add(_sendRelativePath);
        }

        /// <summary>
        /// Restores state by routing each stored value through the public setters into the
        /// ConfigurationElement store. All nine keys must be present, since SerializationInfo
        /// throws SerializationException for a missing name.
        /// </summary>
        protected PusherConfigurationElement(SerializationInfo info, StreamingContext context)
        {
            this.Enabled = info.GetBoolean(EnabledAttr);

            this.Name = info.GetString(NameAttr);

            this.ListenerUrl = info.GetString(ListenerUrlAttr);

            // The fileset sub-element round-trips as a whole object; a null written by
            // GetObjectData comes back as null.
            this.FileSetConfig =
                (RalmeNex.FileHandler.Fileset.Configuration.FilesetConfigurationElement)
                info.GetValue(FileSetAttr, typeof(RalmeNex.FileHandler.Fileset.Configuration.FilesetConfigurationElement));

            this.TimerInterval = (TimeSpan)info.GetValue(TimerIntervalAttr, typeof(TimeSpan));

            this.ArchiveDays = info.GetInt32(ArchiveDaysAttr);

            this.ArchiveDir = info.GetString(ArchiveDirAttr);

            this.RegistrationTimerInterval = (TimeSpan)info.GetValue(RegistrationTimerIntervalAttr, typeof(TimeSpan));

            this.SendRelativePath = info.GetBoolean(SendRelativePathAttr);
        }

        protected static ConfigurationPropertyCollection _props;

        /// <summary>
        /// Overriding Properties makes the configuration system use the static collection rather
        /// than reflecting over the ConfigurationProperty attributes on the accessors.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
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

        [ConfigurationProperty("name", IsRequired = true)]
        public String Name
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

        [ConfigurationProperty("fileSet", IsRequired = false)]
        public RalmeNex.FileHandler.Fileset.Configuration.FilesetConfigurationElement FileSetConfig
        {
            get
            {
                return (FileHandler.Fileset.Configuration.FilesetConfigurationElement)base[_fileSetConfig];
            }
            set
            {
                base[_fileSetConfig] = value;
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

        [ConfigurationProperty("archiveDays", IsRequired = false)]
        public int ArchiveDays
        {
            get
            {
                return (int)base[_archiveDays];
            }
            set
            {
                base[_archiveDays] = value;
            }
        }

        [ConfigurationProperty("archiveDir", IsRequired = false)]
        public String ArchiveDir
        {
            get
            {
                return (string)base[_archiveDir];
            }
            set
            {
                base[_archiveDir] = value;
            }
        }

        [ConfigurationProperty("sendRelativePath", IsRequired = false)]
        public bool SendRelativePath
        {
            get
            {
                return (bool)base[_sendRelativePath];
            }
            set
            {
                base[_sendRelativePath] = value;
            }
        }

        /// <summary>
        /// Public and implicit, so it serves directly as the ISerializable implementation. It
        /// writes the nine entries the protected constructor reads, and a change on one side needs
        /// the same change on the other.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(EnabledAttr, this.Enabled);

            info.AddValue(NameAttr, this.Name);

            info.AddValue(ListenerUrlAttr, this.ListenerUrl);

            info.AddValue(FileSetAttr, this.FileSetConfig);

            info.AddValue(TimerIntervalAttr, this.TimerInterval);

            info.AddValue(ArchiveDaysAttr, this.ArchiveDays);

            info.AddValue(ArchiveDirAttr, this.ArchiveDir);

            info.AddValue(RegistrationTimerIntervalAttr, this.RegistrationTimerInterval);

            info.AddValue(SendRelativePathAttr, this.SendRelativePath);
        }
    }

    /// <summary>
    /// Holds the pusher entries. With BasicMap, each entry appears in configuration as its own
    /// pusher tag, with no add, remove or clear wrapper elements.
    /// </summary>
    [Serializable]
    [ConfigurationCollection(typeof(PusherConfigurationElement), AddItemName = "pusher", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class PusherConfigurationElements : ConfigurationElementCollection
    {
        /// <summary>
        /// The collection is empty because the collection element carries no attributes of its own.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        static PusherConfigurationElements()
        {
            _props = new ConfigurationPropertyCollection();
        }

        public PusherConfigurationElements() { }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        /// <summary>
        /// This must match AddItemName in the class attribute. For a BasicMap collection it is the
        /// tag name each entry is read and written under.
        /// </summary>
        protected override string ElementName
        {
            get { return "pusher"; }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        /// <summary>
        /// The setter removes any element already at index, then inserts value at that position, so
        /// replacing keeps the count unchanged. For example, with 3 entries, setting [1] removes
        /// one (leaving 2) and inserts at 1 (back to 3). The new keyword hides the base
        /// ConfigurationElement indexer.
        /// </summary>
        public new PusherV2ConfigurationElement this[int index]
        {
            get { return (PusherV2ConfigurationElement)BaseGet(index); }
            set
            {
                if (index < Count && BaseGet(index) != null) { BaseRemoveAt(index); }
                base.BaseAdd(index, value);
            }
        }

        /// <summary>
        /// If no element has that key, the setter simply adds value. Otherwise it removes the
        /// existing element and adds value only when it is non-null, so assigning null deletes the
        /// entry. The added element is keyed by its own Name, not by the name argument.
        /// </summary>
        new public PusherV2ConfigurationElement this[string name]
        {
            get { return (PusherV2ConfigurationElement)BaseGet(name); }
            set
            {
                if (BaseGet(name) == null) { this.BaseAdd(value, false); }
                else
                {
                    this.BaseRemove(name);
                    if (value != null)
                    {
                        this.BaseAdd(value, false);
                    }
                }
            }
        }

        /// <summary>
        /// Entries read from configuration are created as PusherV2ConfigurationElement, the type
        /// both indexers cast to.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new PusherV2ConfigurationElement();
        }

        /// <summary>
        /// The key is the element's Name, so two pusher entries with the same name map to the same
        /// key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return (element as PusherV2ConfigurationElement).Name;
        }
    }
}
