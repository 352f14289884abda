/*
 * Holds one named system mode read from configuration. It carries a mode value, an application
 * name, and the locations of the item, image, online store, configuration, audit, security and
 * administration stores. Every value lives in the ConfigurationElement property bag, and the class
 * also implements ISerializable so the same values can be written to and rebuilt from a
 * SerializationInfo. GetStoreLocation maps the StoreLocations enum onto those properties.
 * IsStoreLocationSame uses it to tell whether two stores share a location and caches the answer
 * per unordered pair. SetStoreLocation can fill in a pair whose answer is still unknown but leaves
 * a decided pair unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;

using log4net;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace RalmeNex.Configuration
{
    /// <summary>
    /// Serialization uses the XML attribute names as its keys, so the constants below serve both
    /// formats.
    /// </summary>
    [Serializable()]
    public class SystemModeConfigurationElement : ConfigurationElement, ISerializable
    {
        #region --- members ---
        private const string NameAttr = "name";
        private const string ModeAttr = "mode";
        private const string ItemsLocAttr = "itemsLocation";
        private const string ImagesLocAttr = "imagesLocation";
        private const string OnlineStoreLocAttr = "onlineStoreLocation";
        private const string ConfigLocAttr = "cfgLocation";
        private const string AuditLocAttr = "auditLocation";
        private const string SecurityLocAttr = "securityLocation";
        private const string AdminLocAttr = "administrationLocation";
        private const string ApplicationNameAttr = "applicationName";

        private static ConfigurationPropertyCollection _props;
        private static ConfigurationProperty _name;
        private static ConfigurationProperty _mode;
        private static ConfigurationProperty _itemsLoc;
        private static ConfigurationProperty _imagesLoc;
        private static ConfigurationProperty _onlineStoreLoc;
        private static ConfigurationProperty _auditLoc;
        private static ConfigurationProperty _configLoc;
        private static ConfigurationProperty _securityLoc;
        private static ConfigurationProperty _adminLoc;
        private static ConfigurationProperty _appName;
        #endregion  --- members ---

        static SystemModeConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();
            // Eight attributes are required. applicationName defaults to IDA and
            // administrationLocation to an empty string, so GetStoreLocation(Administration)
            // returns an empty string rather than null when that attribute is omitted.
            _name = new ConfigurationProperty(NameAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _mode = new ConfigurationProperty(ModeAttr, typeof(SystemConfigurationMode), null, ConfigurationPropertyOptions.IsRequired);
            _itemsLoc = new ConfigurationProperty(ItemsLocAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _imagesLoc = new ConfigurationProperty(ImagesLocAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _auditLoc = new ConfigurationProperty(AuditLocAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _onlineStoreLoc = new ConfigurationProperty(OnlineStoreLocAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _configLoc = new ConfigurationProperty(ConfigLocAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _securityLoc = new ConfigurationProperty(SecurityLocAttr, typeof(String), null, ConfigurationPropertyOptions.IsRequired);
            _appName = new ConfigurationProperty(ApplicationNameAttr, typeof(String), "IDA", ConfigurationPropertyOptions.None);
            _adminLoc = new ConfigurationProperty(AdminLocAttr, typeof(string), string.Empty, ConfigurationPropertyOptions.None);

            _props.Add(_name);
            _props.Add(_mode);
            _props.Add(_itemsLoc);
            _props.Add(_imagesLoc);
            _props.Add(_onlineStoreLoc);
            _props.Add(_auditLoc);
            _props.Add(_configLoc);
            _props.Add(_securityLoc);
            _props.Add(_adminLoc);
            _props.Add(_appName);
        }

        /// <summary>
        /// Caches location comparisons keyed by normalized pair. A value is true for the same
        /// location, null when the names did not match, or false, which only SetStoreLocation can
        /// store. The location setters do not touch this cache, so an answer already computed is
        /// kept even if a location changes later.
        /// </summary>
        private ConcurrentDictionary<StoreStore, bool?> _storeCompare = new ConcurrentDictionary<StoreStore, bool?>();
        private readonly ILog _log = LogManager.GetLogger(typeof(SystemModeConfigurationElement));
        /// <summary>
        /// Numbering starts at 1 and follows declaration order: Items 1, Images 2, Configuration 3,
        /// Audit 4, Security 5, Administration 6, OnlineStore 7. StoreStore orders each pair by
        /// these numbers.
        /// </summary>
        public enum StoreLocations : short
        {
            Items = 1,
            Images,
            Configuration,
            Audit,
            Security,
            Administration,
            OnlineStore,
        }


        public SystemModeConfigurationElement() : base()
        {
        }

        /// <summary>
        /// Rebuilds the element from the values GetObjectData wrote. The mode arrives as an int and
        /// is cast back to the enum.
        /// </summary>
        protected SystemModeConfigurationElement(SerializationInfo info, StreamingContext context) : base()
        {
            Name = info.GetString(NameAttr);
            ModeType = (SystemConfigurationMode)info.GetInt32(ModeAttr);
            ApplicationName = info.GetString(ApplicationNameAttr);
            ItemsLocation = info.GetString(ItemsLocAttr);
            ImagesLocation = info.GetString(ImagesLocAttr);
            AuditLocation = info.GetString(AuditLocAttr);
            SecurityLocation = info.GetString(SecurityLocAttr);
            OnlineStoreLocation = info.GetString(OnlineStoreLocAttr);
            ConfigurationLocation = info.GetString(ConfigLocAttr);
            AdministrationLocation = info.GetString(AdminLocAttr);

            // Reading IsSecDBinItemsDB fills the cache entry for the Items/Security pair. The null
            // checks are needed because the comparison calls Equals on the Items location.
            if (ItemsLocation != null && SecurityLocation != null)
            {
                var warmed = IsSecDBinItemsDB;
            }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        [ConfigurationProperty(NameAttr, IsRequired = true)]
        public string Name
        {
            get
            {
                return (String)this[_name];
            }
            set
            {
                this[_name] = value;
            }
        }

        [ConfigurationProperty(ModeAttr, IsRequired = true)]
        public SystemConfigurationMode ModeType
        {
            get
            {
                return (SystemConfigurationMode)this[_mode];
            }
            set
            {
                this[_mode] = value;
            }
        }

        [ConfigurationProperty(ItemsLocAttr, IsRequired = true)]
        public string ItemsLocation
        {
            get
            {
                return (string)this[_itemsLoc];
            }
            set
            {
                this[_itemsLoc] = value;
            }
        }

        [ConfigurationProperty(ImagesLocAttr, IsRequired = true)]
        public string ImagesLocation
        {
            get
            {
                return (string)this[_imagesLoc];
            }
            set
            {
                this[_imagesLoc] = value;
            }
        }

        [ConfigurationProperty(OnlineStoreLocAttr, IsRequired = true)]
        public string OnlineStoreLocation
        {
            get
            {
                return (string)this[_onlineStoreLoc];
            }
            set
            {
                this[_onlineStoreLoc] = value;
            }
        }

        [ConfigurationProperty(ConfigLocAttr, IsRequired = true)]
        public string ConfigurationLocation
        {
            get
            {
                return (string)this[_configLoc];
            }
            set
            {
                this[_configLoc] = value;
            }
        }

        [ConfigurationProperty(AuditLocAttr, IsRequired = true)]
        public string AuditLocation
        {
            get
            {
                return (string)this[_auditLoc];
            }
            set
            {
                this[_auditLoc] = value;
            }
        }

        [ConfigurationProperty(SecurityLocAttr, IsRequired = true)]
        public string SecurityLocation
        {
            get
            {
                return (string)this[_securityLoc];
            }
            set
            {
                this[_securityLoc] = value;
            }
        }

        [ConfigurationProperty(ApplicationNameAttr, IsRequired = false)]
        public string ApplicationName
        {
            get
            {
                return (string)this[_appName];
            }
            set
            {
                this[_appName] = value;
            }
        }

        [ConfigurationProperty(AdminLocAttr, IsRequired = false)]
        public string AdministrationLocation
        {
            get
            {
                return (string)this[_adminLoc];

            }
            set
            {
                this[_adminLoc] = value;
            }
        }

        /// <summary>
        /// Returns true when items and security share a location by name. It returns null when they
        /// do not, unless SetStoreLocation has since recorded false for the pair.
        /// </summary>
        public bool? IsSecDBinItemsDB
        {
            get
            {
                return IsStoreLocationSame(StoreLocations.Items, StoreLocations.Security);
            }
        }

        /// <summary>
        /// Argument order does not matter: (Security, Items) and (Items, Security) share one cache
        /// entry. A name match caches and returns true, and a mismatch caches and returns null, not
        /// false.
        /// </summary>
        public bool? IsStoreLocationSame(StoreLocations location1, StoreLocations location2)
        {
            var stores = new StoreStore(location1, location2);
            if (_storeCompare.ContainsKey(stores))
            {
                return _storeCompare[stores];
            }

            bool? same = null;
            if (isLocationNameSame(stores))
            {
                same = true;
            }
            // GetOrAdd returns any value another thread stored after the check above, so
            // concurrent callers all see one value per pair.
            return _storeCompare.GetOrAdd(stores, same);
        }

        /// <summary>
        /// Records an answer only for a pair that is missing or still null. GetOrAdd inserts null
        /// if the pair is absent, and TryUpdate then replaces it only while it is still null. For
        /// example, after a mismatch cached null, passing false stores false. If the pair already
        /// holds true, passing false leaves it true.
        /// </summary>
        public void SetStoreLocation(StoreLocations location1, StoreLocations location2, bool same)
        {
            var stores = new StoreStore(location1, location2);

            bool? unknown = null;
            _storeCompare.GetOrAdd(stores, unknown);
            _storeCompare.TryUpdate(stores, same, unknown);

        }

        /// <summary>
        /// Compares ignoring case under the invariant culture. The first location of the normalized
        /// pair must not be null, because Equals is called on it.
        /// </summary>
        private bool isLocationNameSame(StoreStore stores)
        {
            return GetStoreLocation(stores.store1).Equals(GetStoreLocation(stores.store2),StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Any value outside the seven members, such as 0, raises ArgumentOutOfRangeException.
        /// </summary>
        public string GetStoreLocation(StoreLocations location)
        {
            switch (location)
            {
                case StoreLocations.Items:
                    return ItemsLocation;

                case StoreLocations.Images:
                    return ImagesLocation;

                case StoreLocations.Configuration:
                    return ConfigurationLocation;

                case StoreLocations.Audit:
                    return AuditLocation;

                case StoreLocations.Security:
                    return SecurityLocation;

                case StoreLocations.Administration:
                    return AdministrationLocation;

                case StoreLocations.OnlineStore:
                    return OnlineStoreLocation;


                default:
                    throw new ArgumentOutOfRangeException(nameof(location), string.Format("Received undefined store location [{0}]", location));
            }
        }

        /// <summary>
        /// Writes every value under its attribute-name key, with the mode as an int. The protected
        /// constructor reads the same keys back, so the two must change together.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(NameAttr, Name);
            info.AddValue(ModeAttr, (int)ModeType);
            info.AddValue(ApplicationNameAttr, ApplicationName);
            info.AddValue(ItemsLocAttr, ItemsLocation);
            info.AddValue(ImagesLocAttr, ImagesLocation);
            info.AddValue(AuditLocAttr, AuditLocation);
            info.AddValue(SecurityLocAttr, SecurityLocation);
            info.AddValue(OnlineStoreLocAttr, OnlineStoreLocation);
            info.AddValue(ConfigLocAttr, ConfigurationLocation);
            info.AddValue(AdminLocAttr, AdministrationLocation);
        }

        /// <summary>
        /// An unordered pair of store locations used as the cache key. The constructor puts the
        /// smaller enum value first, and equality compares both fields, so the key is the same
        /// whichever order the locations come in.
        /// </summary>
        private struct StoreStore
        {
            public StoreLocations store1;
            public StoreLocations store2;

            public StoreStore(StoreLocations location1, StoreLocations location2)
            {
                if ((short)location1 <= (short)location2)
                {
                    store1 = location1;
                    store2 = location2;
                }
                else
                {
                    store1 = location2;
                    store2 = location1;
                }
            }
        }
    }
}
