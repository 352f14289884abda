using System.Globalization;
using System.Resources;

namespace RalmeNex.GlobalResources
{
	/// <summary>
	/// Error texts of the configured providers. Typed access to ProviderErrors.resx.
	/// </summary>
	public static class ProviderErrors
	{
		private static ResourceManager _resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				// The base name must match the embedded resource name; if it does not, every
				// lookup below fails.
				if (_resourceManager == null)
					_resourceManager = new ResourceManager("RalmeNex.GlobalResources.ProviderErrors", typeof(ProviderErrors).Assembly);
				return _resourceManager;
			}
		}

		/// <summary>
		/// Static, so one culture applies to every provider error read in the process; null defers
		/// to the current UI culture.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		public static string ERR_DEFAULT_PROVIDER_UNAVAILABLE { get { return ResourceManager.GetString("ERR_DEFAULT_PROVIDER_UNAVAILABLE", Culture); } }

		public static string ERR_GROUP_DOES_NOT_EXIST { get { return ResourceManager.GetString("ERR_GROUP_DOES_NOT_EXIST", Culture); } }

		public static string ERR_PROVIDER_NOT_ENABLED { get { return ResourceManager.GetString("ERR_PROVIDER_NOT_ENABLED", Culture); } }

		public static string ERR_PROVIDER_NOT_INITIALIZED { get { return ResourceManager.GetString("ERR_PROVIDER_NOT_INITIALIZED", Culture); } }

		public static string ERR_PROVIDER_SECTION_NOT_DEFINED { get { return ResourceManager.GetString("ERR_PROVIDER_SECTION_NOT_DEFINED", Culture); } }

		public static string ERR_REQUIRED_CONFIG_PARAM_MISSING { get { return ResourceManager.GetString("ERR_REQUIRED_CONFIG_PARAM_MISSING", Culture); } }

		/// <summary>
		/// A key absent from the resources returns null rather than throwing.
		/// </summary>
		public static string ERR_UNRECOGNIZED_PROVIDER_ATTRIBUTE { get { return ResourceManager.GetString("ERR_UNRECOGNIZED_PROVIDER_ATTRIBUTE", Culture); } }
	}
}
