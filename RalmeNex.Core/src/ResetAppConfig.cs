using System;
using System.Configuration;
using System.Reflection;

namespace RalmeNex
{
	/// <summary>
	/// Points the running AppDomain at another configuration file, so that ConfigurationManager
	/// reads the new file from then on. Works on the .NET Framework and on Mono, whose
	/// ConfigurationManager caches the loaded configuration in different places.
	/// </summary>
	public static class ResetAppConfig
	{
		private const BindingFlags StaticField = BindingFlags.NonPublic | BindingFlags.Static;

		public static void Change(string configFilePath)
		{
			AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFilePath);

			Type cm = typeof(ConfigurationManager);
			FieldInfo initState = cm.GetField("s_initState", StaticField);
			if (initState != null)
			{
				// .NET Framework: forget the config system and the cached client paths.
				initState.SetValue(null, 0);
				cm.GetField("s_configSystem", StaticField).SetValue(null, null);
				cm.Assembly.GetType("System.Configuration.ClientConfigPaths")
					.GetField("s_current", StaticField).SetValue(null, null);
			}
			else
			{
				// Mono: APP_CONFIG_FILE does not reach the domain's setup, which names the file,
				// and the client config system keeps the loaded Configuration in a field.
				PropertyInfo setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance);
				((AppDomainSetup)setup.GetValue(AppDomain.CurrentDomain, null)).ConfigurationFile = configFilePath;
				object configSystem = cm.GetField("configSystem", StaticField).GetValue(null);
				FieldInfo cfg = configSystem.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance);
				if (cfg != null) cfg.SetValue(configSystem, null);
			}
		}
	}
}
