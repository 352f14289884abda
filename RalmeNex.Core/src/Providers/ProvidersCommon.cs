using System;
using System.IO;
using System.Configuration;

using System.Data.Common;

using RalmeNex.Configuration;

using RalmeNex.GlobalResources;
using System.Collections.Specialized;
using System.Transactions;

namespace RalmeNex.Providers
{
    public static class ProvidersCommon
    {
        /// <summary>
        /// Key names looked up in provider configuration collections. Each CONFIG_DEFAULT_* value
        /// is a connection-string name, not a connection string.
        /// </summary>
        public static readonly string
            // Organization
            Config_ConfigurationType = "ConfigurationType",
            // Databases
            Config_ItemsConnStringName = "ItemsConnectionStringName",
            ItemsConnString = "ItemsConnectionString",
            CONFIG_DEFAULT_ITEMSCONNSTR = "IDADB",

            Config_ImagesConnStringName = "ImagesConnectionStringName",
            ImagesConnString = "ImagesConnectionString",
            CONFIG_DEFAULT_IMAGESCONNSTR = "ImagesDB",

            Config_SecurityConnStringName = "SecurityConnectionStringName",
            SecurityConnString = "SecurityConnectionString",
            CONFIG_DEFAULT_SECURITYCONNSTR = "SecurityDB",

            Config_AuditConnStringName = "AuditConnectionStringName",
            AuditConnString = "AuditConnectionString",
            CONFIG_DEFAULT_AUDITCONNSTR = "AuditDB",

            Config_OnlineStoreConnStringName = "OnlineStoreConnectionStringName",
            OnlineStoreConnString = "OnlineStoreConnectionString",
            CONFIG_DEFAULT_ONLINESTORECONNSTR = "OnlineStoreDB",

            Config_ConfigurationConnStringName = "ConfigurationConnectionStringName",
            ConfigurationConnString = "ConfigurationConnectionString",
            CONFIG_DEFAULT_CONFIGURATIONCONNSTR = "ConfigurationDB",


            // Maintenance items
            Config_VirtualDeletes = "VirtualDeletes",
            Config_ItemAccumulationTrigger = "ItemAccumulationTrigger";



        public static readonly string Config_PreemptCachedTypes = "PreemptCachedTypes";

        #region Data Connections

        #region IDA Connection

        /// <summary>
        /// Create a new ADO.Net data connection to IDA database from connection settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static DbConnection GetDataConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved, so this overload never returns null for a
            // missing mode.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetDataConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to IDA database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetDataConnection(SystemConfigurationMode mode)
        {
            // This returns null when no configured mode has this ModeType.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.Items);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to IDA database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetDataConnection(string modeName)
        {
            // This returns null when no configured mode has this name. That null is passed on and
            // yields a null connection instead of an exception.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            return GetDataConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to IDA database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetDataConnection(SystemModeConfigurationElement modeConfig)
        {
            // This throws ConfigurationErrorsException if the mode names a connection string that
            // is not in the connectionStrings section.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Items);
        }

        #endregion


        #region Images Connection

        /// <summary>
        /// Create a new ADO.Net data connection to Images database from connection settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if ImagesDB is not found
        /// </remarks>
        public static DbConnection GetImagesConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved. A null result from this overload is
            // therefore never caused by a missing mode.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetImagesConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Images database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if ImagesDB is not found
        /// </remarks>
        public static DbConnection GetImagesConnection(SystemConfigurationMode mode)
        {
            // This returns null only when no mode has this ModeType. A named but absent connection
            // string still throws.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.Images);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Images database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if ImagesDB is not found
        /// </remarks>
        public static DbConnection GetImagesConnection(string modeName)
        {
            // This returns null when no configured mode has this name.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            return GetImagesConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Images database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if ImagesDB is not found
        /// </remarks>
        public static DbConnection GetImagesConnection(SystemModeConfigurationElement modeConfig)
        {
            // This returns null only when modeConfig is null. A missing connection-string entry
            // throws rather than returning null.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Images);
        }

        #endregion

        #region Security Connection

        /// <summary>
        /// Create a new ADO.Net data connection to Security database from connection settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static DbConnection GetSecurityConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved from the configuration.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetSecurityConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Security database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetSecurityConnection(SystemConfigurationMode mode)
        {
            // This returns null when no configured mode has this ModeType.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.Security);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Security database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetSecurityConnection(string modeName)
        {
            // This returns null when no configured mode has this name.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            return GetSecurityConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Security database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetSecurityConnection(SystemModeConfigurationElement modeConfig)
        {
            // This throws ConfigurationErrorsException if the named connection string is absent.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Security);
        }

        #endregion

        #region Configuration Connection

        /// <summary>
        /// Create a new ADO.Net data connection to Configuration database from connection settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static DbConnection GetConfigurationConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved from the configuration.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetConfigurationConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Configuration database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetConfigurationConnection(SystemConfigurationMode mode)
        {
            // This returns null when no configured mode has this ModeType.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.Configuration);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Configuration database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetConfigurationConnection(string modeName)
        {
            // This returns null when no configured mode has this name.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            return GetConfigurationConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Configuration database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetConfigurationConnection(SystemModeConfigurationElement modeConfig)
        {
            // This throws ConfigurationErrorsException if the named connection string is absent.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Configuration);
        }

        #endregion

        #region Audit Connection

        /// <summary>
        /// Create a new ADO.Net data connection to Audit database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static DbConnection GetAuditConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved from the configuration.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetAuditConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Audit database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetAuditConnection(SystemConfigurationMode mode)
        {
            // This returns null when no configured mode has this ModeType.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.Audit);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Audit database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetAuditConnection(string modeName)
        {
            // This returns null when no configured mode has this name.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            return GetAuditConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Audit database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetAuditConnection(SystemModeConfigurationElement modeConfig)
        {
            // This throws ConfigurationErrorsException if the named connection string is absent.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Audit);
        }

        #endregion

        #region Online Store Connection

        /// <summary>
        /// Create a new ADO.Net data connection to OnlineStore database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if OnlineStoreDB is not found
        /// </remarks>
        public static DbConnection GetOnlineStoreConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved. A missing connection string also throws
            // further down.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetOnlineStoreConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to OnlineStore database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if OnlineStoreDB is not found
        /// </remarks>
        public static DbConnection GetOnlineStoreConnection(string modeName)
        {
            // This returns null when no configured mode has this name.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            return GetOnlineStoreConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to OnlineStore database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if OnlineStoreDB is not found
        /// </remarks>
        public static DbConnection GetOnlineStoreConnection(SystemModeConfigurationElement modeConfig)
        {
            // This returns null only when modeConfig is null. A named but absent connection string
            // throws.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.OnlineStore);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to OnlineStore database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        /// <remarks>
        /// The method will return null if OnlineStoreDB is not found
        /// </remarks>
        public static DbConnection GetOnlineStoreConnection(SystemConfigurationMode mode)
        {
            // This returns null when no configured mode has this ModeType.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.OnlineStore);
        }

        #endregion

        #region Administration Connection

        /// <summary>
        /// Create a new ADO.Net data connection to Administration database from connection settings in the config.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static DbConnection GetAdministrationConnection(NameValueCollection config)
        {
            // This throws if no mode can be resolved from the configuration.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return GetAdministrationConnection(modeConfig);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Administration database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeName">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetAdministrationConnection(string modeName)
        {
            // This returns null when no configured mode has this name.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            // This goes straight to GetConnection, unlike the sibling string overloads, but the
            // result is the same.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Administration);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Administration database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="modeConfig">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetAdministrationConnection(SystemModeConfigurationElement modeConfig)
        {
            // This throws ConfigurationErrorsException if the named connection string is absent.
            return GetConnection(modeConfig, SystemModeConfigurationElement.StoreLocations.Administration);
        }

        /// <summary>
        /// Create a new ADO.Net data connection to Administration database from connection
        /// settings in the config.
        /// </summary>
        /// <param name="mode">item desired to retrieve.</param>
        /// <returns></returns>
        public static DbConnection GetAdministrationConnection(SystemConfigurationMode mode)
        {
            // This returns null when no configured mode has this ModeType.
            return GetConnection(mode, SystemModeConfigurationElement.StoreLocations.Administration);
        }

        #endregion

        #region Generic Connection

        /// <summary>
        /// Create a new ADO.Net connection.
        /// </summary>
        /// <param name="mode">item desired to retrieve store location.</param>
        /// <returns></returns>
        public static DbConnection GetConnection(SystemConfigurationMode mode, 
                                                    SystemModeConfigurationElement.StoreLocations location)
        {
            // If no configured mode has this ModeType, this is null and the call below returns a
            // null connection.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(mode);

            return GetConnection(modeConfig, location);
        }

        /// <summary>
        /// Create a new ADO.Net connection.
        /// </summary>
        /// <param name="systemMode">item desired to retrieve store location.</param>
        /// <returns></returns>
        public static DbConnection GetConnection(SystemModeConfigurationElement systemMode, 
                                                    SystemModeConfigurationElement.StoreLocations location)
        {
            // This stays null when systemMode is null. That is the only path that returns null;
            // every other failure throws.
            DbConnection
                connection = null;

            // A null mode is not an error here. Callers get null and must check for it.
            if (systemMode != null)
            {
                // The mode maps the store to a connection-string name, and that name is looked up
                // in the application's connectionStrings section.
                ConnectionStringSettings
                    connSettings = ConfigurationManager.ConnectionStrings[(systemMode.GetStoreLocation(location))];

                // A mode that names a missing entry is a configuration error. It is reported with
                // that name rather than returned as null.
                if (connSettings == null)
                    throw new ConfigurationErrorsException(
                        String.Format(CommonErrors.ERR_CONNECTION_STRING_NOT_FOUND, systemMode.GetStoreLocation(location)));

                // The returned connection is created but not opened here. The caller owns it and
                // must dispose it.
                connection = Utilities.GetConnection(connSettings);
            }

            return connection;
        }

        /// <summary>
        /// Returns the Items connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetDataConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves, so modeConfig is never null below.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            // The connectionStrings indexer returns null when the name is absent. This method
            // passes that null on instead of throwing.
            return ConfigurationManager.ConnectionStrings[modeConfig.ItemsLocation];
        }


        /// <summary>
        /// Returns the Images connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetImagesConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves. A missing connection-string entry gives null.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return ConfigurationManager.ConnectionStrings[modeConfig.ImagesLocation];
        }


        /// <summary>
        /// Returns the Security connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetSecurityConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves. A missing connection-string entry gives null.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);
                
            return ConfigurationManager.ConnectionStrings[modeConfig.SecurityLocation];
        }


        /// <summary>
        /// Returns the Audit connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetAuditConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves. A missing connection-string entry gives null.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return ConfigurationManager.ConnectionStrings[modeConfig.AuditLocation];
        }


        /// <summary>
        /// Returns the OnlineStore connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetOnlineStoreConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves. A missing connection-string entry gives null.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return ConfigurationManager.ConnectionStrings[modeConfig.OnlineStoreLocation];
        }


        /// <summary>
        /// Returns the Configuration connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetConfigurationConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves. A missing connection-string entry gives null.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return ConfigurationManager.ConnectionStrings[modeConfig.ConfigurationLocation];
        }


        /// <summary>
        /// Returns the Administration connection string.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static ConnectionStringSettings GetAdministrationConnectionString(NameValueCollection config)
        {
            // This throws if no mode resolves. A missing connection-string entry gives null.
            SystemModeConfigurationElement
                modeConfig = GetSystemModeConfiguration(config);

            return ConfigurationManager.ConnectionStrings[modeConfig.AdministrationLocation];
        }

        #endregion

        #endregion Data Connections

        /// <summary>
        /// Returns the specific run number the items received fall within. 
        /// </summary>
        /// <param name="bizSchedule"></param>
        /// <returns></returns>
        public static int GetRunNumber(BusinessSchedule bizSchedule)
        {
            // The schedule picks the business day, so the cutoff time, weekends and holidays
            // decide which run an item belongs to. The day is then encoded like any other date.
            return GetRunNumber(bizSchedule.GetBusinessDay());
        }


        /// <summary>
        /// Returns the specific run number the items received fall within. 
        /// </summary>
        /// <param name="holidaySchedule"></param>
        /// <param name="businessDays"></param>
        /// <param name="cutoffTime"></param>
        /// <returns></returns>
        public static int GetRunNumber(Holidays holidaySchedule, DayOfWeek[] businessDays, TimeSpan cutoffTime)
        {
            // A new schedule is built on every call. Nothing is cached between calls.
            BusinessSchedule
                bizSchedule = new BusinessSchedule(businessDays, holidaySchedule, cutoffTime);

            return GetRunNumber(bizSchedule);
        }


        /// <summary>
        /// Returns the run number for which the current items are being received.
        /// </summary>
        /// <returns></returns>
        public static int GetCurrentRunNumber()
        {
            // This uses today's local date with no cutoff or holiday rule, unlike the schedule
            // overloads.
            string
                runNumber = DateTime.Today.ToString(RunNumberFormat);

            // The formatted string is always eight digits, so it fits in an int.
            return Convert.ToInt32(runNumber);
        }


        /// <summary>
        /// Returns the specific run number the items received fall within. 
        /// </summary>
        /// <param name="evidence"></param>
        /// <returns></returns>
        public static int GetRunNumber(DateTime evidence)
        {
            // Only the date part is used. Any time of day maps to the same run number.
            string
                runNumber = evidence.ToString(RunNumberFormat);

            return Convert.ToInt32(runNumber);
        }

        /// <summary>
        /// A run number is year*10000 + month*100 + day. Month 3, day 7 of year 2000 gives
        /// 20000307. Numeric order of run numbers matches date order.
        /// </summary>
        public static readonly string RunNumberFormat = "yyyyMMdd";

        /// <summary>
        /// Returns a date value corresponding to the run number.
        /// </summary>
        /// <param name="runnumber"></param>
        /// <returns></returns>
        public static DateTime RunNumberToDate(int runnumber)
        {
            // Parsing assumes the eight-digit layout of RunNumberFormat. Fewer than eight digits
            // make Substring throw ArgumentOutOfRangeException, not ArgumentException. Digits past
            // the eighth are ignored.
            string
                rn = runnumber.ToString();

            int
                year;

            // The first four digits are the year.
            if(!Int32.TryParse(rn.Substring(0,4), out year))
                throw new ArgumentException(Resources.ERR_INVALID_RUNNUMBER);

            int
                month;

            // Digits five and six are the month. A value outside 1 to 12 passes this parse and
            // fails in the DateTime constructor.
            if (!Int32.TryParse(rn.Substring(4, 2), out month))
                throw new ArgumentException(Resources.ERR_INVALID_RUNNUMBER);

            int
                day;

            // Digits seven and eight are the day. A day that is not valid for the month throws
            // ArgumentOutOfRangeException from DateTime.
            if (!Int32.TryParse(rn.Substring(6, 2), out day))
                throw new ArgumentException(Resources.ERR_INVALID_RUNNUMBER);

            // The result has no time part and its Kind is Unspecified.
            return new DateTime(year, month, day);
        }


        /// <summary>
        /// Returns a DirectoryInfo object corresponding to the temporary path given by the "tmp" environment variable.
        /// </summary>
        /// <returns></returns>
        public static DirectoryInfo GetClientContextPath()
        {
            // If the variable is not set, GetEnvironmentVariable returns null and the
            // DirectoryInfo constructor throws ArgumentNullException. The directory is not checked
            // for existence.
            return new DirectoryInfo(Environment.GetEnvironmentVariable("tmp")); 
        }

        #region SystemMode Configuration

        /// <summary>
        /// Get the system mode configuration for the configuration section.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static SystemModeConfigurationElement GetSystemModeConfiguration(NameValueCollection config)
        {
            // Resolution order: the "ConfigurationName" entry in config first, then the section's
            // DefaultMode. An empty value counts as absent. If neither resolves to a mode, this
            // throws.
            SystemModeConfigurationElement
                modeConfig = null;

            string
                selectedConfigName = null;

            // If the section is missing entirely, modeConfig stays null and the method throws
            // below.
            SystemModeConfigurationSection
                systemModeConfig = SystemModeConfigurationSection.GetSection();

            if (systemModeConfig != null)
            {
                // A null config is allowed and means the default mode is used.
                if (config != null)
                    selectedConfigName = config["ConfigurationName"];

                if (!String.IsNullOrEmpty(systemModeConfig.DefaultMode) &&
                    String.IsNullOrEmpty(selectedConfigName))
                {
                    // The default applies only when the caller gave no name. An explicit name that
                    // matches no mode is never replaced by the default.
                    selectedConfigName = systemModeConfig.DefaultMode;
                }

                if (!String.IsNullOrEmpty(selectedConfigName))
                {
                    // This is null when the name matches no configured mode.
                    modeConfig =
                        systemModeConfig.ModeConfigurations[selectedConfigName];
                }
            }

            // The placeholder only labels the error message. It is never used as a lookup key.
            if (String.IsNullOrEmpty(selectedConfigName))
                selectedConfigName = "<unspecified>";

            // This throws a plain Exception, not a ConfigurationErrorsException, so callers
            // catching configuration errors will not catch it.
            if (modeConfig == null)
                throw new Exception(
                    String.Format(CommonErrors.ERR_SYSTEMMODE_NOT_FOUND, selectedConfigName));

            return modeConfig;
        }

        /// <summary>
        /// Private utility function for retrieving a configuration record
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        private static SystemModeConfigurationElement getModeConfig(SystemConfigurationMode mode)
        {
            // Unlike GetSystemModeConfiguration, this lookup never throws for a missing section or
            // mode. It returns null instead.
            SystemModeConfigurationSection
                systemConfigSection = SystemModeConfigurationSection.GetSection();

             SystemModeConfigurationElement
                modeConfig = null;

            if (systemConfigSection != null)
            {
                // If several modes share a ModeType, Find decides which one is returned.
                modeConfig =
                    systemConfigSection.Find(
                        smce => smce.ModeType == mode);
            }

            return modeConfig;
        }
     

        /// <summary>
        /// Private utility function for retrieving a configuration record
        /// </summary>
        /// <param name="modeName"></param>
        /// <returns></returns>
        private static SystemModeConfigurationElement getModeConfig(string  modeName)
        {
            // Name matching is an exact string comparison here. A missing section or name yields
            // null.
            SystemModeConfigurationSection
                systemConfigSection = SystemModeConfigurationSection.GetSection();

             SystemModeConfigurationElement
                modeConfig = null;

            if (systemConfigSection != null)
            {
                modeConfig =
                    systemConfigSection.Find(
                        smce => smce.Name == modeName);
            }

            return modeConfig;
        }


        /// <summary>
        /// Returns true if Security is in the same database as Items
        /// </summary>
        /// <param name="modeName"></param>
        /// <returns></returns>
        public static bool IsSecurityDBInItemsDB(string modeName)
        {
            // An unknown mode name returns false, not an error.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            if (modeConfig != null)
            {
                  // The answer is cached on the mode element as a nullable flag. No value means it
                  // has not been computed yet. The check is repeated inside the lock so concurrent
                  // callers compute it once.
                  if(!modeConfig.IsStoreLocationSame(
                                            SystemModeConfigurationElement.StoreLocations.Items,
                                            SystemModeConfigurationElement.StoreLocations.Security).HasValue)
                  {
                        // This lock is shared with AreStoresInTheSameLocation, so the two never
                        // compute a cache entry at the same time.
                        lock (_SecDBLock)
                        {
                              if(!modeConfig.IsStoreLocationSame(
                                                        SystemModeConfigurationElement.StoreLocations.Items,
                                                        SystemModeConfigurationElement.StoreLocations.Security).HasValue)
                              {
                                    // Database and DataSource come from the connection strings.
                                    // Neither connection is opened for this comparison.
                                    DbConnection
                                          connectionItems = ProvidersCommon.GetDataConnection(modeName),
                                          connectionSec = ProvidersCommon.GetSecurityConnection(modeName);

                                    // If either connection is missing, the result is false but
                                    // nothing is cached. The next call tries again.
                                    if (connectionItems != null &&
                                          connectionSec != null)
                                    {
                                          // This compares case-insensitively because server and
                                          // database names are matched as text. The same server
                                          // written two different ways, such as by alias and by
                                          // address, counts as different.
                                          if ((connectionItems.Database.Equals(connectionSec.Database, StringComparison.InvariantCultureIgnoreCase)) &&
                                                (connectionItems.DataSource.Equals(connectionSec.DataSource, StringComparison.InvariantCultureIgnoreCase)))
                                          {
                                                modeConfig.SetStoreLocation(
                                                      SystemModeConfigurationElement.StoreLocations.Items,
                                                      SystemModeConfigurationElement.StoreLocations.Security,
                                                      true);
                                          }
                                          else
                                          {
                                                modeConfig.SetStoreLocation(
                                                      SystemModeConfigurationElement.StoreLocations.Items,
                                                      SystemModeConfigurationElement.StoreLocations.Security,
                                                      false);
                                          }
                                    }
                                    else
                                          return false;
                              }
                        }
                  }

                  // Value is safe to read here: either the cache was already set, or it was set
                  // above, or the method returned early.
                  return modeConfig.IsStoreLocationSame(
                                                SystemModeConfigurationElement.StoreLocations.Items,
                                                SystemModeConfigurationElement.StoreLocations.Security).Value;
            }
            else
                return false;
        }

        /// <summary>
        /// Private variable for the security database sync lock
        /// </summary>
        private static Object _SecDBLock = new Object();


        /// <summary>
        /// Returns true if the two stores are in the same database
        /// </summary>
        /// <param name="modeName"></param>
        /// <returns></returns>
        public static bool AreStoresInTheSameLocation(string modeName, 
            SystemModeConfigurationElement.StoreLocations location1,
            SystemModeConfigurationElement.StoreLocations location2)
        {
            // An unknown mode name returns false. Passing the same location twice still goes
            // through the comparison.
            SystemModeConfigurationElement
                modeConfig = getModeConfig(modeName);

            if (modeConfig != null)
            {
                  // This caches per pair of locations on the mode element, using the same
                  // double-checked pattern as IsSecurityDBInItemsDB.
                  if (!modeConfig.IsStoreLocationSame(location1, location2).HasValue)
                  {
                        lock (_SecDBLock)
                        {
                              if (!modeConfig.IsStoreLocationSame(location1, location2).HasValue)
                              {
                                    // These throw ConfigurationErrorsException if either named
                                    // connection string is missing. Nothing is cached in that
                                    // case.
                                    DbConnection
                                          connection1 = ProvidersCommon.GetConnection(modeConfig, location1),
                                          connection2 = ProvidersCommon.GetConnection(modeConfig, location2);

                                    // A null connection returns false without caching.
                                    if (connection1 != null &&
                                          connection2 != null)
                                    {
                                          // The two stores count as the same only when both
                                          // database and data source match, ignoring case.
                                          if ((connection1.Database.Equals(connection2.Database, StringComparison.InvariantCultureIgnoreCase)) &&
                                                (connection1.DataSource.Equals(connection2.DataSource, StringComparison.InvariantCultureIgnoreCase)))
                                          {
                                                modeConfig.SetStoreLocation(location1, location2, true);
                                          }
                                          else
                                          {
                                                modeConfig.SetStoreLocation(location1, location2, false);
                                          }
                                    }
                                    else
                                          return false;
                              }
                        }
                  }

                  // The cached value is present here on every path that reaches this line.
                  return modeConfig.IsStoreLocationSame(location1, location2).Value;
            }
            else
                return false;
        }

        #endregion
    }
}
