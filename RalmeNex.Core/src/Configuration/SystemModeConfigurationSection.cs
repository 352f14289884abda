using System;
using System.Configuration;
using System.Runtime.Serialization;

using log4net;

using RalmeNex.Providers;

namespace RalmeNex.Configuration
{
	/// <summary>
	/// Configuration section holding the named system mode configurations and the default mode.
	/// </summary>
	[Serializable]
	public class SystemModeConfigurationSection : System.Configuration.ConfigurationSection, ISerializable
	{
		#region -Static Variables-
		private static ILog _log = LogManager.GetLogger(typeof(SystemModeConfigurationSection));

		private const string ModesElement = "systemModes";
		private const string DefModeAttr = "defaultMode";

		public static readonly string DefaultConfigSectionName = "jaguar.modes";
		public static readonly string SystemConfigSectionSettingName = "jaguar.modes.section";
		public static readonly string DefaultSystemModeSettingName = "ConfigurationType";
		public static readonly string ComposedSectionName = "composed";

		private static ConfigurationProperty _modes;
		private static ConfigurationProperty _defMode;
		private static ConfigurationPropertyCollection _props;
		#endregion

		#region -Constructors-

		// Perform static class initialization
		static SystemModeConfigurationSection()
		{
			_props = new ConfigurationPropertyCollection();

			// The defaultMode property is created here but never added to the collection below, so
			// reading and writing DefaultMode depends on how the base class handles a property
			// missing from Properties.
			_defMode = new ConfigurationProperty(DefModeAttr, typeof(string), null, ConfigurationPropertyOptions.None);
			_modes = new ConfigurationProperty(ModesElement, typeof(SystemModeConfigurationElements), null, ConfigurationPropertyOptions.IsRequired);

			_props.Add(_modes);
		}

		public SystemModeConfigurationSection() {}

		/// <summary>
		/// Restores state written by GetObjectData; the key names "defaultmode" and "modes" must
		/// match on both sides.
		/// </summary>
		protected SystemModeConfigurationSection(SerializationInfo info, StreamingContext context)
		{
			DefaultMode = info.GetString("defaultmode");
			ModeConfigurations = (SystemModeConfigurationElements)info.GetValue("modes", typeof(SystemModeConfigurationElements));
		}


		#endregion

		#region -Methods-

		/// <summary>
		/// Uses the ConfigurationManager to retrieve the configuration section named by the
		/// SystemConfigSectionSettingName application setting, or DefaultConfigSectionName if not found.
		/// If no such section exists, a 'composed' section is built from the old appSettings.
		/// </summary>
		/// <returns>SystemModeConfigurationSection</returns>
		public static SystemModeConfigurationSection GetSection()
		{
			SystemModeConfigurationSection sms = null;

			string sectionName = ConfigurationManager.AppSettings[SystemConfigSectionSettingName];

			if (string.IsNullOrEmpty(sectionName)) sectionName = DefaultConfigSectionName;

			sms = SystemModeConfigurationSection.GetSection(sectionName);

			// No section was found under the resolved name, so an in-memory section is composed
			// from individual appSettings; each location falls back to its provider default when
			// its setting is empty.
			if (sms == null)
			{
				_log.DebugFormat("Unable to locate default SystemModeConfigurationSection [{0}]; creating 'composed' config from old appSettings.", sectionName);

				// this is for backward compatibility and to attempt to keep config changes minimal between versions.

				SystemConfigurationMode configType = Utilities.GetSystemConfigurationMode();

				// get a backward compatible set of values
				string connStr = ConfigurationManager.AppSettings[ProvidersCommon.ItemsConnString];
				string itemsLocation = null;
				if (Utilities.IsNullOrEmpty(connStr))
					itemsLocation = ProvidersCommon.CONFIG_DEFAULT_ITEMSCONNSTR;
				else
					itemsLocation = connStr;

				connStr = ConfigurationManager.AppSettings[ProvidersCommon.ImagesConnString];
				string imagesLocation = null;
				if (Utilities.IsNullOrEmpty(connStr))
					imagesLocation = ProvidersCommon.CONFIG_DEFAULT_IMAGESCONNSTR;
				else
					imagesLocation = connStr;

				connStr = ConfigurationManager.AppSettings[ProvidersCommon.ConfigurationConnString];
				string configLocation = null;
				if (Utilities.IsNullOrEmpty(connStr))
					configLocation = ProvidersCommon.CONFIG_DEFAULT_CONFIGURATIONCONNSTR;
				else
					configLocation = connStr;

				connStr = ConfigurationManager.AppSettings[ProvidersCommon.AuditConnString];
				string auditLocation = null;
				if (Utilities.IsNullOrEmpty(connStr))
					auditLocation = ProvidersCommon.CONFIG_DEFAULT_AUDITCONNSTR;
				else
					auditLocation = connStr;

				connStr = ConfigurationManager.AppSettings[ProvidersCommon.OnlineStoreConnString];
				string onlineStoreLocation = null;
				if (Utilities.IsNullOrEmpty(connStr))
					onlineStoreLocation = ProvidersCommon.CONFIG_DEFAULT_ONLINESTORECONNSTR;
				else
					onlineStoreLocation = connStr;

				connStr = ConfigurationManager.AppSettings[ProvidersCommon.SecurityConnString];
				string securityLocation = null;
				if (Utilities.IsNullOrEmpty(connStr))
					securityLocation = ProvidersCommon.CONFIG_DEFAULT_SECURITYCONNSTR;
				else
					securityLocation = connStr;

				// create the configs
				SystemModeConfigurationElement se = new SystemModeConfigurationElement();
				se.ModeType = configType;
				se.Name = ComposedSectionName;
				se.ItemsLocation = itemsLocation;
				se.ImagesLocation = imagesLocation;
				se.ConfigurationLocation = configLocation;
				se.AuditLocation = auditLocation;
				se.OnlineStoreLocation = onlineStoreLocation;
				se.SecurityLocation = securityLocation;

				// The composed section holds exactly one mode named "composed", and it is made the
				// default so lookups by DefaultMode find it.
				sms = new SystemModeConfigurationSection();
				sms.DefaultMode = ComposedSectionName;
				sms.ModeConfigurations[se.Name] = se;
			}

			return sms;
		}

		/// <summary>
		/// Uses the ConfigurationManager to retrieve the configuration section identified
		/// by the reference
		/// </summary>
		/// <param name="name">name of the requested section</param>
		/// <returns>SystemModeConfigurationSection</returns>
		public static SystemModeConfigurationSection GetSection(string name)
		{
			return (ConfigurationManager.GetSection(name) as SystemModeConfigurationSection);
		}

		/// <summary>
		/// Get the default system configuration mode from the default system mode configuration section.
		/// </summary>
		public static SystemModeConfigurationElement GetDefaultSystemConfigurationMode()
		{
			SystemModeConfigurationElement sme = null;

			SystemModeConfigurationSection smcs = SystemModeConfigurationSection.GetSection();
			if (smcs != null)
			{
				// A default mode name with no matching entry gives null and therefore the
				// exception below, unlike GetDefaultMode, which falls back to the first entry.
				sme = smcs.ModeConfigurations[smcs.DefaultMode];
			}

			if (sme == null) throw new Exception(Resources.ERR_DEFAULT_CONFIGMODE_MISSING);

			return sme;
		}

		/// <summary>
		/// Get the default system mode name from the default system mode configuration section.
		/// </summary>
		public static string GetDefaultSystemModeName()
		{
			string defModeName = null;

			SystemModeConfigurationSection smcs = SystemModeConfigurationSection.GetSection();
			if (smcs != null)
			{
				defModeName = smcs.DefaultMode;
			}

			// This checks only for null; an empty default mode name is returned as it is.
			if (defModeName == null) throw new Exception(Resources.ERR_DEFAULT_CONFIGMODE_MISSING);

			return defModeName;
		}

		/// <summary>
		/// Returns the system mode configuration named by DefaultMode, or the first one in this
		/// section if no default is set or it cannot be found; null if the section holds none.
		/// </summary>
		public SystemModeConfigurationElement GetDefaultMode()
		{
			SystemModeConfigurationElement config = null;
			if (Utilities.IsNullOrEmpty(DefaultMode))
			{
				if (ModeConfigurations.Count > 0)
				{
					config = ModeConfigurations[0];
				}
				else
				{
					_log.WarnFormat("There are no system mode configurations in section [{0}].", this.SectionInformation.Name);
				}
			}
			else
			{
				if (ModeConfigurations.Count > 0)
				{
					config = ModeConfigurations[DefaultMode];
					if (config == null)
					{
						config = ModeConfigurations[0];
						_log.WarnFormat("Unable to find the default system mode configuration named [{0}] in section [{1}]; reverting to first one.", this.DefaultMode, this.SectionInformation.Name);
					}
				}
				else
				{
					_log.WarnFormat("There are no system mode configurations in section [{0}].", this.SectionInformation.Name);
				}
			}

			return config;
		}
		#endregion
		#region -Properties-
		[ConfigurationProperty("defaultMode", IsRequired = false)]
		public string DefaultMode
		{
			get
			{
				return ((string)this[_defMode]);
			}
			set
			{
				this[_defMode] = value;
			}
		}

		[ConfigurationProperty("systemModes", IsRequired = true)]
		public SystemModeConfigurationElements ModeConfigurations
		{
			get
			{
				return ((SystemModeConfigurationElements)this[_modes]);
			}
			set
			{
				this[_modes] = value;
			}
		}

		/// <summary>
		/// Search the current collection of system mode configurations and return the first one that returns true.
		/// </summary>
		/// <param name="match">Predicate to test against</param>
		/// <returns>SystemModeConfigurationElement or null</returns>
		public SystemModeConfigurationElement Find(Predicate<SystemModeConfigurationElement> match)
		{
			SystemModeConfigurationElement sme = null;

			// This tests the static property descriptor, which the static constructor always sets,
			// so it does not guard against an empty collection.
			if (_modes != null)
			{
				foreach (SystemModeConfigurationElement el in this.ModeConfigurations)
				{
					// A null predicate throws here only when the collection has at least one
					// element.
					if (match.Invoke(el))
					{
						sme = el;
						break;
					}
				}
			}

			return (sme);
		}

		#endregion

		#region ISerializable Members

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("defaultmode", DefaultMode);
			info.AddValue("modes", ModeConfigurations);
		}

		#endregion
	}
}
