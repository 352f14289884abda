/*
 * Defines a custom System.Configuration section that holds licensing settings and a keyed list of
 * licence file paths. LicensingConfigurationSection owns four scalar attributes and the required
 * default collection LicensingPathElements, whose items are LicensingPathElement entries keyed by
 * their id attribute. Each type builds its ConfigurationProperty objects once in a static
 * constructor and exposes them through its Properties override. The typed accessors read and write
 * the base indexer through those same objects. GetSection takes the section name from appSettings,
 * falls back to a fixed default, and returns null when ConfigurationManager yields nothing of this
 * type.
 */
using System;
using System.Configuration;

using RalmeNex.Licensing;


namespace RalmeNex.Licensing.Configuration
{

    /// <summary>
    /// A BasicMap collection writes its items with the tag given by ElementName rather than
    /// add/remove/clear tags, so each entry appears as a plain licensingPath element.
    /// </summary>
    [ConfigurationCollection(typeof(LicensingPathElements), AddItemName = "licensingPath", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class LicensingPathElements : ConfigurationElementCollection
    {
        /// <summary>
        /// Stays empty because the collection has no attributes of its own, only child items.
        /// </summary>
        private static ConfigurationPropertyCollection _props;
        static LicensingPathElements()
        {
            _props = new ConfigurationPropertyCollection();
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override string ElementName
        {
            get { return "licensingPath"; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new LicensingPathElement();
        }

        /// <summary>
        /// Items are keyed by their required id attribute, and the string indexer below looks
        /// entries up by this same key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((LicensingPathElement)element).Id;
        }

        public LicensingPathElement this[int index]
        {
            get { return (LicensingPathElement)BaseGet(index); }
            // Replaces the entry at that position by removing the old one first and then inserting
            // value at the same index; an index equal to Count appends instead.
            set
            {
                if (index < this.Count &&
                    this.BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                this.BaseAdd(index, value);
            }
        }

        public LicensingPathElement this[string id]
        {
            // BaseGet by key returns null when no entry carries that id, so callers must check the
            // result.
            get { return (LicensingPathElement)BaseGet(id); }
        }
    }

    public class LicensingPathElement : ConfigurationElement
    {
        /// <summary>
        /// Parsed from the style attribute by member name; Absolute is used when the attribute is
        /// omitted.
        /// </summary>
        public enum LicensePathStyle
        {
            Absolute,
            Globbing
        }

        private static ConfigurationPropertyCollection _props;

        private static ConfigurationProperty _id;
        private static ConfigurationProperty _path;
        private static ConfigurationProperty _style;
        static LicensingPathElement()
        {
            // Because id and path are required, a licensingPath element missing either one fails
            // validation when the section is loaded.
            _id = new ConfigurationProperty("id", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            _path = new ConfigurationProperty("path", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            _style = new ConfigurationProperty("style", typeof(LicensePathStyle), LicensePathStyle.Absolute, ConfigurationPropertyOptions.None);
            _props = new ConfigurationPropertyCollection();
            _props.Add(_id);
            _props.Add(_path);
            _props.Add(_style);
        }

        [ConfigurationProperty("id", IsRequired = true)]
        public string Id { get { return (string)base[_id]; } set { base[_id] = value; } }

        [ConfigurationProperty("path", IsRequired = true)]
        public string Path { get { return (string)base[_path]; } set { base[_path] = value; } }

        [ConfigurationProperty("style", IsRequired = false)]
        public LicensePathStyle Style { get { return (LicensePathStyle)base[_style]; } set { base[_style] = value; } }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }
    }

    public class LicensingConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Both names are assigned in the static constructor: the default section name, and the
        /// appSettings key whose value can override it.
        /// </summary>
        public static readonly string DefaultConfigSectionName;
        private const    string LicensingPathsElement = "licensingPaths";
        private const    string ExpirationWarningDaysAttribute = "expirationWarningDays";
        private const    string BufferWritesIntervalAttribute = "bufferWritesInterval";
        private const string KeyLockTimeoutAttribute = "keyLockTimeout";
        private const string LeaseRecordsPathAttribute = "leaseRecordsPath";
        public static readonly string LicensingSectionSettingName;

        static LicensingConfigurationSection()
        {
            DefaultConfigSectionName = "jaguar.licensing";
            LicensingSectionSettingName = "jaguar.licensing.section";

            _props = new ConfigurationPropertyCollection();
            // Defaults when the attributes are absent are expirationWarningDays 30,
            // bufferWritesInterval 0, keyLockTimeout 30 and leaseRecordsPath null.
            _expirationWarningDays = new ConfigurationProperty(ExpirationWarningDaysAttribute, typeof(int), 30, ConfigurationPropertyOptions.None);
            _bufferWritesInterval = new ConfigurationProperty(BufferWritesIntervalAttribute, typeof(int), 0, ConfigurationPropertyOptions.None);
            _keyLockTimeout = new ConfigurationProperty(KeyLockTimeoutAttribute, typeof(int), 30, ConfigurationPropertyOptions.None);
            // licensingPaths is both required and the default collection, so its licensingPath
            // children sit directly inside the section element without a wrapping element.
            _licenseFilePaths = new ConfigurationProperty(LicensingPathsElement, typeof(LicensingPathElements), null, ConfigurationPropertyOptions.IsDefaultCollection | ConfigurationPropertyOptions.IsRequired);
            _leaseRecordsPath = new ConfigurationProperty(LeaseRecordsPathAttribute, typeof(string), null, ConfigurationPropertyOptions.None);
            _props.Add(_expirationWarningDays);
            _props.Add(_bufferWritesInterval);
            _props.Add(_keyLockTimeout);
            _props.Add(_licenseFilePaths);
            _props.Add(_leaseRecordsPath);
        }

        private static ConfigurationProperty _expirationWarningDays;
        private static ConfigurationProperty _licenseFilePaths;
        private static ConfigurationProperty _bufferWritesInterval;
        private static ConfigurationProperty _keyLockTimeout;
        private static ConfigurationProperty _leaseRecordsPath;

        private static ConfigurationPropertyCollection _props;

        [ConfigurationProperty(ExpirationWarningDaysAttribute, IsRequired = false)]
        public int ExpirationWarningDays { get { return (int)base[_expirationWarningDays]; } set { base[_expirationWarningDays] = value; } }

        [ConfigurationProperty(BufferWritesIntervalAttribute, IsRequired = false)]
        public int BufferWritesInterval { get { return (int)base[_bufferWritesInterval]; } set { base[_bufferWritesInterval] = value; } }

        [ConfigurationProperty(KeyLockTimeoutAttribute, IsRequired = false)]
        public int KeyLockTimeout { get { return (int)base[_keyLockTimeout]; } set { base[_keyLockTimeout] = value; } }

        /// <summary>
        /// Read-only, so the collection is changed through its own indexers rather than replaced.
        /// </summary>
        [ConfigurationProperty(LicensingPathsElement, IsRequired = true, IsDefaultCollection = true)]
        public LicensingPathElements LicensingPaths { get { return (LicensingPathElements)base[_licenseFilePaths]; } }

        [ConfigurationProperty(LeaseRecordsPathAttribute, IsRequired = false)]
        public string LeaseRecordsPath { get { return (string)base[_leaseRecordsPath]; } set { base[_leaseRecordsPath] = value; } }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        /// <summary>
        /// Reads the appSettings entry named by LicensingSectionSettingName. A missing or empty
        /// value loads DefaultConfigSectionName; otherwise the value itself names the section,
        /// which lets one config file select among several sections.
        /// </summary>
        public static LicensingConfigurationSection GetSection()
        {
            string name = ConfigurationManager.AppSettings[LicensingSectionSettingName];
            if (String.IsNullOrEmpty(name)) return GetSection(DefaultConfigSectionName);
            else return GetSection(name);
        }

        public static LicensingConfigurationSection GetSection(string name)
        {
            // The as cast yields null both when no section of that name exists and when one is
            // declared with another type.
            return ConfigurationManager.GetSection(name) as LicensingConfigurationSection;
        }
    }

}
