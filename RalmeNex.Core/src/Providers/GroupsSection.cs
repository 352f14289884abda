/*
 * Defines the system.web/Groups configuration section that the Groups class reads. The instance
 * constructor builds one ConfigurationProperty per attribute, each with its name, default,
 * converter and validator. The Properties override hands that collection to the configuration
 * system, so these definitions govern how the XML is parsed. Each public property reads and writes
 * through the base indexer using the same ConfigurationProperty object. The cookie settings are
 * exposed through Groups, while enabled, defaultProvider and providers decide whether
 * GroupProvider instances get built and which ones.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Web.Security;


namespace RalmeNex.Providers
{
    public class GroupsSection : ConfigurationSection
    {
        #region ASP.NET 2.0 GROUP PROPERTIES
        /// <summary>
        /// These fields are static yet assigned by the instance constructor. Each new section
        /// object therefore rebuilds them, and all instances share whatever was built last.
        /// </summary>
        private static ConfigurationProperty cacheGroupsInCookieProp;
        private static ConfigurationProperty cookieNameProp;
        private static ConfigurationProperty cookiePathProp;
        private static ConfigurationProperty cookieProtectionProp;
        private static ConfigurationProperty cookieRequireSSLProp;
        private static ConfigurationProperty cookieSlidingExpirationProp;
        private static ConfigurationProperty cookieTimeoutProp;
        private static ConfigurationProperty createPersistentCookieProp;
        private static ConfigurationProperty defaultProviderProp;
        private static ConfigurationProperty domainProp;
        private static ConfigurationProperty enabledProp;
        private static ConfigurationProperty maxCachedResultsProp;
        private static ConfigurationProperty providersProp;
        private static ConfigurationPropertyCollection properties;

        public GroupsSection()
        {
            // Plain bool settings without converters or validators; a missing attribute yields the
            // default given here.
            cacheGroupsInCookieProp = new ConfigurationProperty("cacheGroupsInCookie", typeof(bool), false);
            // Whitespace is trimmed before validation, and the trimmed value must then be at least
            // one character long. The default is .ASPXGROUPS.
            cookieNameProp = new ConfigurationProperty("cookieName", typeof(string), ".ASPXGROUPS", new WhiteSpaceTrimStringConverter(), new StringValidator(1), ConfigurationPropertyOptions.None);
            cookiePathProp = new ConfigurationProperty("cookiePath", typeof(string), "/", new WhiteSpaceTrimStringConverter(), new StringValidator(1), ConfigurationPropertyOptions.None);
            // Parsed by name into a CookieProtection value, defaulting to All.
            cookieProtectionProp = new ConfigurationProperty("cookieProtection", typeof(CookieProtection), CookieProtection.All, new GenericEnumConverter(typeof(CookieProtection)), new DefaultValidator(), ConfigurationPropertyOptions.None);
            cookieRequireSSLProp = new ConfigurationProperty("cookieRequireSSL", typeof(bool), false);
            cookieSlidingExpirationProp = new ConfigurationProperty("cookieSlidingExpiration", typeof(bool), true);
            // The converter reads a number of minutes or the word Infinite, and the validator
            // rejects zero and negative spans. For example, cookieTimeout="60" becomes one hour,
            // which Groups.CookieTimeout reports as 60.
            cookieTimeoutProp = new ConfigurationProperty("cookieTimeout", typeof(TimeSpan), TimeSpan.FromMinutes(30), new TimeSpanMinutesOrInfiniteConverter(), new PositiveTimeSpanValidator(), ConfigurationPropertyOptions.None);
            createPersistentCookieProp = new ConfigurationProperty("createPersistentCookie", typeof(bool), false);
            // Must name an entry under providers, or Groups.LoadProviders throws. When the
            // attribute is left out, the name NetSqlAzManGroupProvider is used.
            defaultProviderProp = new ConfigurationProperty("defaultProvider", typeof(string), "NetSqlAzManGroupProvider", new WhiteSpaceTrimStringConverter(), new StringValidator(1), ConfigurationPropertyOptions.None);
            domainProp = new ConfigurationProperty("domain", typeof(string));
            // Defaults to false, so provider loading in Groups fails until the section sets
            // enabled to true.
            enabledProp = new ConfigurationProperty("enabled", typeof(bool), false);
            // Defaults to 25 and has no validator, so any int, including zero or a negative
            // number, is accepted.
            maxCachedResultsProp = new ConfigurationProperty("maxCachedResults", typeof(int), 25);
            // The providers collection has no default, converter or validator; its entries are
            // what Groups instantiates.
            providersProp = new ConfigurationProperty("providers", typeof(ProviderSettingsCollection), null, null, null, ConfigurationPropertyOptions.None);
            // Because Properties returns this collection, an attribute whose ConfigurationProperty
            // is not added here is not recognized when the section is read. This holds even though
            // the public property below carries a ConfigurationProperty attribute.
            properties = new ConfigurationPropertyCollection();
            properties.Add(cacheGroupsInCookieProp);
            properties.Add(cookieNameProp);
            properties.Add(cookiePathProp);
            properties.Add(cookieProtectionProp);
            properties.Add(cookieRequireSSLProp);
            properties.Add(cookieSlidingExpirationProp);
            properties.Add(cookieTimeoutProp);
            properties.Add(createPersistentCookieProp);
            properties.Add(defaultProviderProp);
            properties.Add(domainProp);
            properties.Add(enabledProp);
            properties.Add(maxCachedResultsProp);
            properties.Add(providersProp);
        }

        /// <summary>
        /// The attributes on these properties repeat the constructor's definitions. With Properties
        /// overridden, the collection built in the constructor is the one the runtime applies.
        /// </summary>
        [ConfigurationProperty("cacheGroupsInCookie", DefaultValue = "False")]
        public bool CacheGroupsInCookie
        {
            get { return (bool)base[cacheGroupsInCookieProp]; }
            set { base[cacheGroupsInCookieProp] = value; }
        }

        [ConfigurationProperty("cookieName", DefaultValue = ".ASPXGROUPS")]
        [TypeConverter(typeof(WhiteSpaceTrimStringConverter))]
        [StringValidator(MinLength = 1)]
        public string CookieName
        {
            get { return (string)base[cookieNameProp]; }
            set { base[cookieNameProp] = value; }
        }

        [ConfigurationProperty("cookiePath", DefaultValue = "/")]
        [TypeConverter(typeof(WhiteSpaceTrimStringConverter))]
        [StringValidator(MinLength = 1)]
        public string CookiePath
        {
            get { return (string)base[cookiePathProp]; }
            set { base[cookiePathProp] = value; }
        }

        [ConfigurationProperty("cookieProtection", DefaultValue = "All")]
        public CookieProtection CookieProtection
        {
            get { return (CookieProtection)base[cookieProtectionProp]; }
            set { base[cookieProtectionProp] = value; }
        }

        [ConfigurationProperty("cookieRequireSSL", DefaultValue = "False")]
        public bool CookieRequireSSL
        {
            get { return (bool)base[cookieRequireSSLProp]; }
            set { base[cookieRequireSSLProp] = value; }
        }

        [ConfigurationProperty("cookieSlidingExpiration", DefaultValue = "True")]
        public bool CookieSlidingExpiration
        {
            get { return (bool)base[cookieSlidingExpirationProp]; }
            set { base[cookieSlidingExpirationProp] = value; }
        }

        /// <summary>
        /// The PositiveTimeSpanValidator set in the constructor is the validator in force, so a
        /// zero timeout is rejected even though this attribute's range starts at zero.
        /// </summary>
        [ConfigurationProperty("cookieTimeout", DefaultValue = "00:30:00")]
        [TimeSpanValidator(MinValueString = "00:00:00", MaxValueString = "10675199.02:48:05.4775807")]
        [TypeConverter(typeof(TimeSpanMinutesOrInfiniteConverter))]
        public TimeSpan CookieTimeout
        {
            get { return (TimeSpan)base[cookieTimeoutProp]; }
            set { base[cookieTimeoutProp] = value; }
        }

        [ConfigurationProperty("createPersistentCookie", DefaultValue = "False")]
        public bool CreatePersistentCookie
        {
            get { return (bool)base[createPersistentCookieProp]; }
            set { base[createPersistentCookieProp] = value; }
        }

        [ConfigurationProperty("defaultProvider", DefaultValue = "NetSqlAzManGroupProvider")]
        [TypeConverter(typeof(WhiteSpaceTrimStringConverter))]
        [StringValidator(MinLength = 1)]
        public string DefaultProvider
        {
            get { return (string)base[defaultProviderProp]; }
            set { base[defaultProviderProp] = value; }
        }

        [ConfigurationProperty("domain")]
        public string Domain
        {
            get { return (string)base[domainProp]; }
            set { base[domainProp] = value; }
        }

        [ConfigurationProperty("enabled", DefaultValue = "False")]
        public bool Enabled
        {
            get { return (bool)base[enabledProp]; }
            set { base[enabledProp] = value; }
        }

        [ConfigurationProperty("maxCachedResults", DefaultValue = "25")]
        public int MaxCachedResults
        {
            get { return (int)base[maxCachedResultsProp]; }
            set { base[maxCachedResultsProp] = value; }
        }

        /// <summary>
        /// Read-only here. The collection is filled from the configuration file, and Groups passes
        /// it to ProvidersHelper.InstantiateProviders.
        /// </summary>
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get { return (ProviderSettingsCollection)base[providersProp]; }
        }

        /// <summary>
        /// Returning the constructor-built collection replaces the attribute-reflected one. That is
        /// why the static fields must be set before the configuration system asks for properties.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get { return properties; }
        }
        #endregion
    }
}
