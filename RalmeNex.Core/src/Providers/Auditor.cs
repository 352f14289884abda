using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Security.Principal;
using RalmeNex.Configuration;
using RalmeNex.GlobalResources;
using RalmeNex.Security;
using log4net;
using log4net.Appender;

namespace RalmeNex.Providers
{
    using RalmeNex.Auditing;

    /// <summary>
    /// Static class that loads the configured IAuditor for identity and security services
    /// applications require.
    /// </summary>
    public static class Auditor<S>
    {
        private static ILog _log = LogManager.GetLogger(typeof(Auditor<S>));

        /// <summary>
        /// Creates an Auditor based on the current system Mode Configuration
        /// </summary>
        /// <returns></returns>
        public static IAuditor<S> CreateAuditor()
        {
            SystemModeConfigurationSection sConfigSection =
                    SystemModeConfigurationSection.GetSection();

            // 1. Is there a default configuration Element?
            SystemModeConfigurationElement sConfigElement
                    = sConfigSection.GetDefaultMode();

            // 2. If there is not a default, use the 'Source' mode configuration
            if (sConfigElement == null)
            {
                // The composed-section mode is the fallback when no mode is marked as default.
                sConfigElement =
                    sConfigSection.ModeConfigurations[SystemModeConfigurationSection.ComposedSectionName];
            }

            return CreateAuditor(sConfigElement);
        }

        /// <summary>
        /// Creates an auditor based on the mode name supplied - typically used to find 
        /// constituent application modes for composed applications
        /// </summary>
        /// <param name="modeName"></param>
        /// <returns></returns>
        public static IAuditor<S> CreateAuditor(string modeName)
        {
            // Find the configuration mode requested
            SystemModeConfigurationSection sConfigSection =
                    SystemModeConfigurationSection.GetSection();
            SystemModeConfigurationElement sConfigElement =
                                   sConfigSection.ModeConfigurations[modeName];

            // Return results
            if (sConfigElement == null)
            {
                // A missing mode only logs a warning; the null element is passed on, and the
                // default auditor type and the "AuditDB" connection are used.
                _log.Warn("Unable to locate mode configuration with name [$" + modeName + "].  This may be a configuration issue, check modes setup, and may cause code failure downstream.");
            }


            return CreateAuditor(sConfigElement);
        }

        /// <summary>
        /// Creates an Auditor based on the Mode configuration element supplied
        /// </summary>
        /// <param name="modeElement"></param>
        /// <returns></returns>
        public static IAuditor<S> CreateAuditor(SystemModeConfigurationElement modeElement)
        {
            if (modeElement == null)
            {
                _log.Warn("Unable to determine system mode (provided element is [null]).  This may be a configuration issue, check modes setup, and may cause code failure downstream.");
            }

            string auditorTypeString = string.Empty;
            // "AuditDB" is the connection string name used when the mode gives no audit location,
            // or gives only whitespace.
            string auditLocation = "AuditDB";

            if (modeElement != null && !string.IsNullOrWhiteSpace(modeElement.AuditLocation))
            {
                auditLocation = modeElement.AuditLocation;
            }

            ConnectionStringSettings connSettings = null;
            connSettings = ConfigurationManager.ConnectionStrings[auditLocation];

            IAuditor<S> auditor = null;
            // A missing connection string makes every overload return null rather than throw, so
            // callers must check the result.
            if (connSettings == null)
            {
                _log.WarnFormat("Unable to determine connection string for auditing; {0} not found.  This may be a configuration issue, check modes setup, and may cause code failure downstream.",
                    auditLocation);
            }
            else
            {
                //Set the type to create (auditor) based on the Mode supplied
                if (modeElement != null)
                {
                    // The auditor type is chosen by mode: Firebird mode loads a type from
                    // RalmeNex.Core, MI4 mode and all other modes load from RalmeNex.Data.
                    switch (modeElement.ModeType)
                    {
                        case SystemConfigurationMode.Firebird:
                            auditorTypeString = "RalmeNex.Providers.ActivityLogDBAuditorFirebird, RalmeNex.Core";
                            break;
                        case SystemConfigurationMode.MI4:
                            auditorTypeString = "RalmeNex.DataAccess.ActivityLogDBAuditorMI4, RalmeNex.Data";
                            break;
                        default:
                            auditorTypeString = "RalmeNex.DataAccess.ActivityLogDBAuditor, RalmeNex.Data";
                            break;
                    }
                }
                else
                {
                    auditorTypeString = "RalmeNex.DataAccess.ActivityLogDBAuditor, RalmeNex.Data";
                }

                //resolve the sub class of the auditor we eed to create
                Type auditorType = Type.GetType(auditorTypeString);
                // If the type cannot be found, this throws, unlike the configuration gaps above,
                // which only log a warning.
                if (auditorType == null)
                    throw new Exception(string.Format("Unable to load configured auditor [{0}]; type not found.",
                        auditorTypeString));

                //instantiate the auditor using the singleton constructor, and return it
                bool useSingleton = true;

                // The auditor type must have a constructor taking a connection string, a bool and
                // the mode element, and the element may be null.
                object[] parms = new object[] { connSettings.ConnectionString, useSingleton, modeElement };
                object myauditor = Activator.CreateInstance(auditorType, parms);
                // CreateInstance runs twice, so the auditor's constructor runs twice; only the
                // second instance is returned.
                auditor = (IAuditor<S>)Activator.CreateInstance(auditorType, parms);

                //Initialize the auditor as a WELROZOProviderBase if appropriate
                if (auditor is WELROZOProviderBase)
                {
                    ((WELROZOProviderBase)auditor).Initialize(
                                    string.Format("Auditor for {0}", modeElement == null ? null : (object)modeElement.ModeType),
                                    new NameValueCollection());
                }
            }
            return auditor;
        }
    }
}
