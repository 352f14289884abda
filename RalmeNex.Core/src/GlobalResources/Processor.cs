using System.Globalization;
using System.Resources;

namespace RalmeNex.GlobalResources
{
	/// <summary>
	/// Message texts of the processor pipeline. Typed access to Processor.resx.
	/// </summary>
	public static class Processor
	{
		private static ResourceManager _resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				// Lazy and unlocked; concurrent first calls may create separate managers over the
				// same resources.
				if (_resourceManager == null)
					_resourceManager = new ResourceManager("RalmeNex.GlobalResources.Processor", typeof(Processor).Assembly);
				return _resourceManager;
			}
		}

		/// <summary>
		/// Left null, lookups follow the current UI culture of the calling thread.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		public static string ERR_SETUP_FAILED { get { return ResourceManager.GetString("ERR_SETUP_FAILED", Culture); } }

		public static string ERR_SUPPLIED_OBJECT_NULL { get { return ResourceManager.GetString("ERR_SUPPLIED_OBJECT_NULL", Culture); } }

		public static string ERR_TEARDOWN_FAILED { get { return ResourceManager.GetString("ERR_TEARDOWN_FAILED", Culture); } }

		public static string LOG_PROCESSSTATUS_FORMAT { get { return ResourceManager.GetString("LOG_PROCESSSTATUS_FORMAT", Culture); } }
	}
}
