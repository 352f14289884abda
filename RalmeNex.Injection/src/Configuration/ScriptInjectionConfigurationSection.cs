/*
 * Defines a configuration section that holds two name/value collections, "refs" and "paths", plus
 * a helper that fetches the section by name. The static constructor builds the property
 * definitions once and Properties serves them. The References and Paths accessors read and write
 * through those same shared ConfigurationProperty objects. Injector takes the Value of each "refs"
 * entry as an extra assembly reference for compiling scripts.
 */
using System.Configuration;

namespace RalmeNex.Injection.Configuration
{
	public class ScriptInjectionConfigurationSection : ConfigurationSection
	{
		public static readonly string DefaultConfigSectionName = "jaguar.scripting";

		private static ConfigurationPropertyCollection _props;
		private static ConfigurationProperty _refs;
		private static ConfigurationProperty _paths;

		static ScriptInjectionConfigurationSection()
		{
			_refs = new ConfigurationProperty("refs", typeof(NameValueConfigurationCollection), new NameValueConfigurationCollection(), ConfigurationPropertyOptions.None);
			_paths = new ConfigurationProperty("paths", typeof(NameValueConfigurationCollection), new NameValueConfigurationCollection(), ConfigurationPropertyOptions.None);

			_props = new ConfigurationPropertyCollection();
			_props.Add(_refs);
			_props.Add(_paths);
		}

		public static ScriptInjectionConfigurationSection GetSection(string name)
		{
			// Because of the as cast, this returns null both when no section has this name and
			// when the section is of another type.
			return ConfigurationManager.GetSection(name) as ScriptInjectionConfigurationSection;
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _props;
			}
		}

		[ConfigurationProperty("refs", IsRequired = false)]
		public NameValueConfigurationCollection References
		{
			get
			{
				return (NameValueConfigurationCollection)this[ScriptInjectionConfigurationSection._refs];
			}
			set
			{
				this[ScriptInjectionConfigurationSection._refs] = value;
			}
		}

		[ConfigurationProperty("paths", IsRequired = false)]
		public NameValueConfigurationCollection Paths
		{
			get
			{
				return (NameValueConfigurationCollection)this[ScriptInjectionConfigurationSection._paths];
			}
			set
			{
				this[ScriptInjectionConfigurationSection._paths] = value;
			}
		}
	}
}
