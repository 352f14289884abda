using System.Globalization;
using System.Resources;

namespace RalmeNex.GlobalResources
{
	/// <summary>
	/// Authentication and authorization message texts. Typed access to AuthNZMsgs.resx.
	/// </summary>
	public static class AuthNZMsgs
	{
		private static ResourceManager _resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				// Created on first use without a lock; racing threads may each build a manager and
				// the last assignment is kept.
				if (_resourceManager == null)
					_resourceManager = new ResourceManager("RalmeNex.GlobalResources.AuthNZMsgs", typeof(AuthNZMsgs).Assembly);
				return _resourceManager;
			}
		}

		/// <summary>
		/// Null means each lookup uses the calling thread's current UI culture.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		public static string ERR_NONEXISTENT_AUTHZ_APPLICATION { get { return ResourceManager.GetString("ERR_NONEXISTENT_AUTHZ_APPLICATION", Culture); } }

		public static string ERR_NONEXISTENT_AUTHZ_STORAGE { get { return ResourceManager.GetString("ERR_NONEXISTENT_AUTHZ_STORAGE", Culture); } }

		public static string ERR_NONEXISTENT_AUTHZ_STORE { get { return ResourceManager.GetString("ERR_NONEXISTENT_AUTHZ_STORE", Culture); } }

		public static string ERR_PWD_EXPIRED { get { return ResourceManager.GetString("ERR_PWD_EXPIRED", Culture); } }

		public static string ERR_UNKNOWN_USER { get { return ResourceManager.GetString("ERR_UNKNOWN_USER", Culture); } }
	}
}
