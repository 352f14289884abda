/*
 * A configuration section that gives the running process a name, a display name and an optional
 * description. The section's own name is read from the appSettings entry named by
 * ProcessIdentitySectionSettingName. It falls back to DefaultConfigSectionName when that entry is
 * missing, empty or only whitespace. The parameterless GetSection, the Configuration overload and
 * Refresh all resolve the name this way, and UpdateFrom lets an existing section object take on
 * another instance's values in place.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;

using RalmeNex.ConfigMgmt;

namespace RalmeNex.Configuration
{
	public class ProcessIdentityConfigSection : ConfigurationSection, IUpdateableConfigSection<ProcessIdentityConfigSection>
	{
		private static ConfigurationProperty _name;
		private static ConfigurationProperty _displayName;
		private static ConfigurationProperty _descr;
		private static ConfigurationPropertyCollection _props;

		/// <summary>
		/// DefaultConfigSectionName is the section used when appSettings names none;
		/// ProcessIdentitySectionSettingName is the appSettings key that may override it.
		/// </summary>
		public static readonly string DefaultConfigSectionName = "ralmenex.process";
		public static readonly string ProcessIdentitySectionSettingName = "jaguar.process.section";

		static ProcessIdentityConfigSection()
		{
			// name and displayName must be present in the section, while description may be
			// omitted and then reads as an empty string.
			_name = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_displayName = new ConfigurationProperty("displayName", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
			_descr = new ConfigurationProperty("description", typeof(string), string.Empty, ConfigurationPropertyOptions.None);

			_props = new ConfigurationPropertyCollection();
			_props.Add(_name);
			_props.Add(_displayName);
			_props.Add(_descr);
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _props;
			}
		}

		[ConfigurationProperty("name", IsRequired = true)]
		public string Name
		{
			get
			{
				return (string)this[_name];
			}
			set
			{
				this[_name] = value;
			}
		}

		[ConfigurationProperty("displayName", IsRequired = true)]
		public string DisplayName
		{
			get
			{
				return (string)this[_displayName];
			}
			set
			{
				this[_displayName] = value;
			}
		}

		[ConfigurationProperty("description", IsRequired = false)]
		public string Description
		{
			get
			{
				return (string)this[_descr];
			}
			set
			{
				this[_descr] = value;
			}
		}

		#region IUpdateableConfigSection<ProcessIdentityConfigSection> Members
		/// <summary>
		/// Copies all three values onto this instance; a null argument raises
		/// NullReferenceException on the first read.
		/// </summary>
		public void UpdateFrom(ProcessIdentityConfigSection other)
		{
			this.Name = other.Name;
			this.DisplayName = other.DisplayName;
			this.Description = other.Description;
		}
		#endregion
		
		public static ProcessIdentityConfigSection GetSection()
		{
			string sectionName = ConfigurationManager.AppSettings[ProcessIdentityConfigSection.ProcessIdentitySectionSettingName];

			// The null-or-empty test runs first so that Trim is never called on null; a value of "
			// " also falls back to the default name.
			if (string.IsNullOrEmpty(sectionName) || string.IsNullOrEmpty(sectionName.Trim()))
			{
				return ProcessIdentityConfigSection.GetSection(ProcessIdentityConfigSection.DefaultConfigSectionName);
			}
			else
			{
				return ProcessIdentityConfigSection.GetSection(sectionName);
			}
		}

		public static ProcessIdentityConfigSection GetSection(string name)
		{
			// The as-cast yields null both when no section has this name and when the section
			// found is of another type.
			return (ConfigurationManager.GetSection(name) as ProcessIdentityConfigSection);
		}

		/// <summary>
		/// Reads from the supplied Configuration object, but the section name is still resolved
		/// from the current application's appSettings.
		/// </summary>
		public static ProcessIdentityConfigSection GetSection(System.Configuration.Configuration config)
		{
			string sectionName = ProcessIdentityConfigSection.getSectionName();

			return (config.GetSection(sectionName) as ProcessIdentityConfigSection);
		}
		
		private static string getSectionName()
		{
			string sectionName = ConfigurationManager.AppSettings[ProcessIdentityConfigSection.ProcessIdentitySectionSettingName];

			if (string.IsNullOrEmpty(sectionName) || string.IsNullOrEmpty(sectionName.Trim()))
			{
				sectionName = ProcessIdentityConfigSection.DefaultConfigSectionName;
			}

			return (sectionName);
		}
		
		/// <summary>
		/// Discards the cached copy of the section so that the next GetSection call rereads it from
		/// the configuration file.
		/// </summary>
		public static void Refresh()
		{
			string sectionName = ProcessIdentityConfigSection.getSectionName();
			ConfigurationManager.RefreshSection(sectionName);
		}
	}
}
