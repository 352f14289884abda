/*
 * Supplies a single cache manager that holds a PrincipalCache, either built in this process or
 * reached as a remote proxy. GetCentralCacheManager reads the URL setting. When the setting is
 * blank, it lazily creates one shared local instance under _lock; otherwise it asks remoting for
 * an object at that URL.
 */
using System;
using System.Configuration;
using System.Security.Principal;
using RalmeNex.Security;

namespace RalmeNex
{
	[Serializable]
	public class CentralCacheManager : MarshalByRefObject
	{
		public static CentralCacheManager GetCentralCacheManager()
		{
			string cachemanagerurl = ConfigurationManager.AppSettings[CacheManagerUrlSettingName];
			// A value made only of whitespace counts as unset, so the in-process path is taken.
			if(Utilities.IsNullOrEmpty(cachemanagerurl) || Utilities.IsNullOrEmpty(cachemanagerurl.Trim()))
			{
				if(_cacheManager == null)
				{
					lock(_lock)
					{
						// The second null check inside the lock stops two threads that both passed
						// the first check from each creating an instance.
						if(_cacheManager == null)
							_cacheManager = new CentralCacheManager();
					}
				}
				return _cacheManager;
			}
			// Activator.GetObject returns a proxy for the URL, and 'as' gives null rather than
			// throwing if the result is not a CentralCacheManager.
			return Activator.GetObject(typeof(CentralCacheManager), cachemanagerurl)
				as CentralCacheManager;
		}

		public static readonly string CacheManagerUrlSettingName = "jaguar.centralcache.url";
		private static CentralCacheManager _cacheManager = null;
		public static readonly object _lock = new object();

		/// <summary>
		/// This will be null if the central cache isn't in process.
		/// </summary>
		private PrincipalCache _principalCache = null;

		private CentralCacheManager()
		{
			_principalCache = new PrincipalCache();
		}

		public PrincipalCache PrincipalCache
		{
			get { return _principalCache; }
		}

		/// <summary>
		/// Returning null gives the object an infinite remoting lease, so a served instance is not
		/// disconnected after sitting idle.
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			// Set the life time to infinite http://msdn.microsoft.com/en-us/library/23bkc2y9.aspx#servicelifetime
			return null;
		}
	}
}
