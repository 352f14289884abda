/*
 * Defines a configuration section that holds a provider list with a default provider, an enabled
 * switch, a cache size and a set of cookie options. The constructor builds one
 * ConfigurationProperty per setting, each with its default and, for some, a converter and a
 * validator. It puts them into a static collection that the Properties override hands to the
 * configuration system. Each typed property then reads and writes the section's value through the
 * matching property object.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Web.Security;

namespace RalmeNex.Providers
{
  public class TasksSection : ConfigurationSection
  {
    #region Private Declarations

    /// <summary>
    /// These fields are static but assigned in the instance constructor, so each new section
    /// rebuilds these objects and the collection.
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

    #endregion

    #region Constructor

    public TasksSection()
    {
      // Each ConfigurationProperty takes the attribute name as written in the config file, its
      // type and its default.
      cacheGroupsInCookieProp = new ConfigurationProperty("cacheGroupsInCookie",
          typeof(bool), false);
      // Whitespace is trimmed before validation, and StringValidator with a minimum length of 1
      // rejects an empty value.
      cookieNameProp = new ConfigurationProperty("cookieName", typeof(string),
          ".ASPXGROUPS", new System.Configuration.WhiteSpaceTrimStringConverter(),
          new StringValidator(1), ConfigurationPropertyOptions.None);
      // Like cookieName, the path is trimmed and must not be empty; it defaults to "/".
      cookiePathProp = new ConfigurationProperty("cookiePath", typeof(string),
          "/", new System.Configuration.WhiteSpaceTrimStringConverter(),
          new StringValidator(1), ConfigurationPropertyOptions.None);
      // Parsed from the enum member name; defaults to All.
      cookieProtectionProp = new ConfigurationProperty("cookieProtection",
          typeof(System.Web.Security.CookieProtection), System.Web.Security.CookieProtection.All,
          new System.Configuration.GenericEnumConverter(typeof(System.Web.Security.CookieProtection)),
          new DefaultValidator(), ConfigurationPropertyOptions.None);
      // Plain bool settings take only a type and a default, with no converter or validator.
      cookieRequireSSLProp = new ConfigurationProperty("cookieRequireSSL",
          typeof(bool), false);
      cookieSlidingExpirationProp = new ConfigurationProperty("cookieSlidingExpiration",
          typeof(bool), true);
      // Read as a whole number of minutes or as Infinite, so cookieTimeout="45" means 45 minutes;
      // the positive validator rejects zero and negative spans.
      cookieTimeoutProp = new ConfigurationProperty("cookieTimeout", typeof(TimeSpan),
          TimeSpan.FromMinutes(30.0), new TimeSpanMinutesOrInfiniteConverter(),
          new PositiveTimeSpanValidator(), ConfigurationPropertyOptions.None);
      createPersistentCookieProp = new ConfigurationProperty("createPersistentCookie",
          typeof(bool), false);
      defaultProviderProp = new ConfigurationProperty("defaultProvider", typeof(string),
          "NetSqlAzManTaskProvider", new System.Configuration.WhiteSpaceTrimStringConverter(),
          new StringValidator(1), ConfigurationPropertyOptions.None);
      // Has no default, converter or validator.
      domainProp = new ConfigurationProperty("domain", typeof(string));
      enabledProp = new ConfigurationProperty("enabled", typeof(bool), false);
      maxCachedResultsProp = new ConfigurationProperty("maxCachedResults",
          typeof(int), 25);
      // Holds the child provider entries; it has no default, converter or validator.
      providersProp = new ConfigurationProperty("providers",
          typeof(ProviderSettingsCollection), null, null, null, ConfigurationPropertyOptions.None);

      // Only the properties added here are known to the section, through the Properties override
      // below.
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

    #endregion


    /// <summary>
    /// The getter indexes by the property object built in the constructor, so a missing attribute
    /// yields that object's default; the attribute here repeats the same default.
    /// </summary>
    [ConfigurationProperty("cacheGroupsInCookie", DefaultValue = "False")]
    public bool CacheGroupsInCookie
    {
      get { return (bool)base[cacheGroupsInCookieProp]; }
      set { base[cacheGroupsInCookieProp] = value; }
    }

    [TypeConverter(typeof(System.Configuration.WhiteSpaceTrimStringConverter))]
    [StringValidator(MinLength = 1)]
    [ConfigurationProperty("cookieName", DefaultValue = ".ASPXGROUPS")]
    public string CookieName
    {
      get { return (string)base[cookieNameProp]; }
      // Assigning through the setter runs the same validator, so an empty name is rejected.
      set { base[cookieNameProp] = value; }
    }

    [TypeConverter(typeof(System.Configuration.WhiteSpaceTrimStringConverter))]
    [StringValidator(MinLength = 1)]
    [ConfigurationProperty("cookiePath", DefaultValue = "/")]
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

    [TypeConverter(typeof(System.Configuration.TimeSpanMinutesOrInfiniteConverter))]
    [TimeSpanValidator(MinValueString = "00:00:00", MaxValueString = "10675199.02:48:05.4775807")]
    [ConfigurationProperty("cookieTimeout", DefaultValue = "00:30:00")]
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

    [TypeConverter(typeof(System.Configuration.WhiteSpaceTrimStringConverter))]
    [StringValidator(MinLength = 1)]
    [ConfigurationProperty("defaultProvider", DefaultValue = "NetSqlAzManTaskProvider")]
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
      // Unboxed to int; it reads 25 when the attribute is absent.
      get { return (int)base[maxCachedResultsProp]; }
      set { base[maxCachedResultsProp] = value; }
    }

    [ConfigurationProperty("providers")]
    public ProviderSettingsCollection Providers
    {
      // There is no setter; entries are changed through the returned collection.
      get { return (ProviderSettingsCollection)base[providersProp]; }
    }

    protected override ConfigurationPropertyCollection Properties
    {
      // Returns the static collection, so the section recognizes exactly the thirteen settings
      // added in the constructor.
      get { return properties; }
    }
  }
}
