using System;
using System.Configuration;

namespace RalmeNex.Configuration
{
	/// <summary>
	/// Section wrapper holding a single required FTP configuration element.
	/// </summary>
	public class FTPConfigSection : ConfigurationSection
	{
		#region -Static Variables-
		public static readonly string DefaultConfigSectionName;

		private static ConfigurationProperty _ftpConfiguration;
		private static ConfigurationPropertyCollection _props;
		#endregion

		#region -Constructors-

		// Perform static class initialization
		static FTPConfigSection()
		{
			DefaultConfigSectionName = "ralmenex.FTP";

			// initialize property collection
			_props = new ConfigurationPropertyCollection();
			_ftpConfiguration = new ConfigurationProperty("ftpConfiguration", typeof(FTPConfigElement), null, ConfigurationPropertyOptions.IsRequired);

			_props.Add(_ftpConfiguration);
		}
		#endregion

		#region -Methods-

		/// <summary>
		/// Uses the ConfigurationManager to retrieve the configuration section whose name is held
		/// by the application setting keyed by DefaultConfigSectionName, or the section named
		/// DefaultConfigSectionName if that setting is not found.
		/// </summary>
		/// <returns>FTPConfigSection</returns>
		public static FTPConfigSection GetSection()
		{
			// An application setting keyed by the default section name can redirect lookup to
			// another section; an empty or missing setting falls back to the default name.
			string sectionName = ConfigurationManager.AppSettings[FTPConfigSection.DefaultConfigSectionName];

			if (String.IsNullOrEmpty(sectionName))
				return (FTPConfigSection.GetSection(FTPConfigSection.DefaultConfigSectionName));
			else
				return (FTPConfigSection.GetSection(sectionName));
		}

		/// <summary>
		/// Uses the ConfigurationManager to retrieve the configuration section identified
		/// by the reference
		/// </summary>
		/// <param name="name">name of the requested section</param>
		/// <returns>FTPConfigSection</returns>
		public static FTPConfigSection GetSection(string name)
		{
			// Returns null both when the section is absent and when it is declared with a
			// different handler type.
			return (ConfigurationManager.GetSection(name) as FTPConfigSection);
		}
		#endregion
		#region -Properties-
		[ConfigurationProperty("ftpConfiguration", IsRequired = true)]
		public FTPConfigElement FTPConfiguration
		{
			get
			{
				return ((FTPConfigElement)this[_ftpConfiguration]);
			}
			set
			{
				this[_ftpConfiguration] = value;
			}
		}
		#endregion
	}
}
