using System.Globalization;
using System.Resources;

namespace RalmeNex.GlobalResources
{
	/// <summary>
	/// Log message texts. Typed access to Logging.resx.
	/// </summary>
	public static class Logging
	{
		private static ResourceManager _resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				// The base name must match the embedded resource, or lookups throw
				// MissingManifestResourceException.
				if (_resourceManager == null)
					_resourceManager = new ResourceManager("RalmeNex.GlobalResources.Logging", typeof(Logging).Assembly);
				return _resourceManager;
			}
		}

		public static CultureInfo Culture { get; set; }

		public static string LOG_CONSTRUCTOR_FORMAT_BASE { get { return ResourceManager.GetString("LOG_CONSTRUCTOR_FORMAT_BASE", Culture); } }

		/// <summary>
		/// KeyedCache logs this text and LOG_METHOD_STOP at debug level around its loads, reloads
		/// and list reads.
		/// </summary>
		public static string LOG_METHOD_START { get { return ResourceManager.GetString("LOG_METHOD_START", Culture); } }

		public static string LOG_METHOD_STOP { get { return ResourceManager.GetString("LOG_METHOD_STOP", Culture); } }

		public static string LOG_PERSISTANCE_OP { get { return ResourceManager.GetString("LOG_PERSISTANCE_OP", Culture); } }

		public static string LOG_SUPPRESS_VALIDATION { get { return ResourceManager.GetString("LOG_SUPPRESS_VALIDATION", Culture); } }
	}
}
