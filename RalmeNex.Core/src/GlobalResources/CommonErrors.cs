using System.Globalization;
using System.Resources;

namespace RalmeNex.GlobalResources
{
	/// <summary>
	/// Common error texts shared by the RalmeNex libraries and services. Typed access to CommonErrors.resx.
	/// </summary>
	public static class CommonErrors
	{
		private static ResourceManager _resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				// Built lazily from the embedded base name and this assembly; no lock guards the
				// first assignment.
				if (_resourceManager == null)
					_resourceManager = new ResourceManager("RalmeNex.GlobalResources.CommonErrors", typeof(CommonErrors).Assembly);
				return _resourceManager;
			}
		}

		/// <summary>
		/// Shared by every property here; setting it changes the language for all callers in the
		/// process.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		/// <summary>
		/// Only the string passed to GetString is looked up, so renaming a property does not affect
		/// lookup, but the key must match the resx entry exactly; a missing key gives null.
		/// </summary>
		public static string ERR_CONFIG_CONNSTR_NOTSET { get { return ResourceManager.GetString("ERR_CONFIG_CONNSTR_NOTSET", Culture); } }

		public static string ERR_CONFIG_PARAM_INVALID { get { return ResourceManager.GetString("ERR_CONFIG_PARAM_INVALID", Culture); } }

		public static string ERR_CONNECTION_STRING_EMPTY { get { return ResourceManager.GetString("ERR_CONNECTION_STRING_EMPTY", Culture); } }

		public static string ERR_CONNECTION_STRING_NOT_FOUND { get { return ResourceManager.GetString("ERR_CONNECTION_STRING_NOT_FOUND", Culture); } }

		public static string ERR_CONNECTION_STRING_NO_PROVIDER { get { return ResourceManager.GetString("ERR_CONNECTION_STRING_NO_PROVIDER", Culture); } }

		public static string ERR_FILE_NOT_FOUND { get { return ResourceManager.GetString("ERR_FILE_NOT_FOUND", Culture); } }

		public static string ERR_ID_IMMUTABLE { get { return ResourceManager.GetString("ERR_ID_IMMUTABLE", Culture); } }

		public static string ERR_INCOMPARABLETYPE { get { return ResourceManager.GetString("ERR_INCOMPARABLETYPE", Culture); } }

		public static string ERR_LOCATOR_COMPONENT_NOT_FOUND { get { return ResourceManager.GetString("ERR_LOCATOR_COMPONENT_NOT_FOUND", Culture); } }

		public static string ERR_SELF_INSTALLED_SERVICE_ERROR { get { return ResourceManager.GetString("ERR_SELF_INSTALLED_SERVICE_ERROR", Culture); } }

		public static string ERR_SYSTEMMODE_NOT_FOUND { get { return ResourceManager.GetString("ERR_SYSTEMMODE_NOT_FOUND", Culture); } }

		public static string SEC_NO_CURRENT_PRINCIPLE { get { return ResourceManager.GetString("SEC_NO_CURRENT_PRINCIPLE", Culture); } }
	}
}
