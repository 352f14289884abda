using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using RalmeNex.Logic;

using DiagTiming = RalmeNex.Diagnostics.Timing;

namespace RalmeNex
{
	/// <summary>
	/// Base for lazily loaded in-memory lists. Items load on first access, then every check
	/// interval the change stamp is compared and the whole list is reloaded when the stamp has
	/// moved forward.
	/// </summary>
	public abstract class Cache<T> : ICache<T>, ICache
	{
		#region Event
		public event EventHandler<EventArgs> Reloaded;
		#endregion

		#region Abstract Properties and Methods
		/// <summary>
		/// This is the name of this cache instance.
		/// </summary>
		public abstract CacheName Name { get; }
		/// <summary>
		/// Abstract method which must be overriden in the derived cache class.
		/// </summary>
		/// <param name="listToFill">The list to load with values.</param>
		/// <returns>True if this implementation is loaded.</returns>
		protected abstract WhyBool OnLoad(List<T> listToFill);
		/// <summary>
		/// Abstract method which can be overriden in the derived cache class.
		/// </summary>
		/// <returns>The last update time for this cache in ticks.</returns>
		protected abstract long OnGetCacheStamp();
		/// <summary>
		/// Abstract method which can be overriden in the derived cache class.
		/// </summary>
		/// <param name="config">The configuration to reload with.</param>
		protected abstract void OnReload(NameValueCollection config);
		#endregion

		#region Construction
		/// <summary>
		/// Name is abstract, so a derived class must not rely on its own constructor having run
		/// when Name is read here. The defaults are 10 s between checks and 1 min between retries
		/// after a failed load; unset configuration keeps them.
		/// </summary>
		protected Cache()
		{
			// Set the loaded flag to false regardless of what happens in
			// the constructor.
			_loaded = false;
			// Initialize the reason the cache is not yet loaded.
			_loaded.Reason.AppendFormat(Resources.ERR_CACHE_NOTLOADED, Name,
				Resources.ERR_CACHE_NOTLOADED_UNINIT);

			// Get the check interval from the JAG configuration.
			uint? interval =
				Utilities.GetConfigurationSettingUInt32("jaguar.cache.checkinterval");
			// A configured value of 0 makes every access a check, which means one stamp call per
			// read.
			if(interval != null)
				_checkInterval = TimeSpan.FromSeconds(interval.Value);
			// Get the retry interval from the JAG configuration.
			uint? retryInterval =
				Utilities.GetConfigurationSettingUInt32("jaguar.cache.retryinterval");
			if(retryInterval != null)
				_retryInterval = TimeSpan.FromSeconds(retryInterval.Value);
		}
		#endregion

		#region Cache Properties
		/// <summary>
		/// The cached item list.  This takes a couple of steps in resolving
		/// via the lazy constructor pattern and then whether or not a new item
		/// list is returned is a function of whether or not a refresh was required.
		/// </summary>
		protected virtual List<T> CachedItems
		{
			get
			{
				this.Log.Debug(GlobalResources.Logging.LOG_METHOD_START);

				// ALWAYS check to see if the cache has been loaded BEFORE we
				// do anything.  If loading fails, we need to be in the right
				// mode to retry the load BEFORE checking if it's time to refresh
				// the default timestamp interval.  Otherwise, if we wait, we'll
				// end up trying to load less often for no reason because we check
				// the interval first.

				lock(this.SyncLock)
				{
					// This is a lazy constructor and its job is to load the cache
					// on demand the first time someone tries to reference the cache.
					if(_cachedItems != null)
					{	// Cache has been loaded... check to see if we should
						// see if it should be refreshed?
						if(this.shouldCheck())
						{	// If it's time to check, take a snapshot of the database
							// timestamp and compare it to the locally stored snapshot.
							// If they differ, reload the cache with data from the
							// database.
							if(this.Log.IsDebugEnabled)
								this.Log.Debug("shouldCheck returned TRUE.");
							// _lastCheck is set only after the check and reload, so a slow stamp call
							// or load does not shorten the next interval.
							this.checkAndReload();
							_lastCheck = DateTime.Now;
						}
						else
						{
							if(this.Log.IsDebugEnabled)
								this.Log.DebugFormat(
									"shouldCheck returned FALSE." +
									"  Last check = [{0}], check interval = [{1}]",
									_lastCheck, _checkInterval);
						}
					}
					else if(this.shouldCheck())
					{	// Cache not loaded
						// Load sets _lastCheck even when it fails, so the retry interval applies from
						// this point.
						this.Load();
					}

					// Throws on every access while the last load failed, even though an empty list is
					// held; callers see the stored reason until a retry succeeds.
					this.checkLoaded();

					this.Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
					return _cachedItems;
				}
			}
		}

		/// <summary>
		/// This method is invoked whenever the cache is reloaded.
		/// </summary>
		protected virtual void OnReloaded()
		{
			if(this.Reloaded != null)
			{
				this.Reloaded(this, EventArgs.Empty);
			}
		}

		public ReadOnlyCollection<T> ReadOnlyItems
		{
			get { return this.CachedItems.AsReadOnly(); }
		}
		#endregion

		#region Cache Methods
		/// <summary>
		/// Public pre-check that fetches the stamp once and parks it in _preloadedStamp, so the
		/// next isReloadRequired uses it instead of making a second call. Setting _loaded to true
		/// first lets shouldCheck treat the cache as loaded and stops the stamp lookup from
		/// recursing into a load.
		/// </summary>
		public bool IsReloadRequired()
		{
			DateTime currentStamp = _stamp;
			bool overrideSet = false;
			WhyBool wasLoaded = _loaded;

			// Set this to be true to avoid endless recursiveness.  This is an
			// override flag.
			_loaded = true;

			// Required at the start since we will need this on this check
			// and we want to avoid recursion in GetCacheStamp()
			_preloadedStamp = this.GetCacheStamp();
			// Restore the previous state unless the stamp lookup recorded a failure.
			if(_loaded.Value)
				_loaded = wasLoaded;

			if(this.Log.IsDebugEnabled)
				this.Log.DebugFormat("Reload is{0} required -> [{1}{3} > {2}].",
					_preloadedStamp > currentStamp ? "" : " not",
					_preloadedStamp, currentStamp, overrideSet ? "*" : "");

			// Only a newer stamp counts. An older or equal stamp, including MinValue after a
			// failed fetch, never asks for a reload.
			return _preloadedStamp > currentStamp;
		}

		/// <summary>
		/// Count of how many items are in the cache.
		/// </summary>
		public int Count
		{
			get
			{
				if(_cachedItems == null)
					return 0;
				return _cachedItems.Count;
			}
		}

		/// <summary>
		/// Reloads the cache with data from the cache service.
		/// </summary>
		public void Reload(NameValueCollection config)
		{
			// The order matters. OnReload applies the new config, reinit drops the list, Load
			// refills it, and only then are listeners told.
			using(DiagTiming.TimingScope.Create(
				string.Format("Reload-{0}", this.Name), this._diagOption))
			{
				Log.Debug(GlobalResources.Logging.LOG_METHOD_START);

				// Under the same lock as reads, so a reader waits for the new list rather than finding none.
				lock(this.SyncLock)
				{
					this.OnReload(config);
					this.reinit();
					this.Load();
					this.OnReloaded();
				}

				Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
			}
		}

		/// <summary>
		/// Loads the cache with data from the cache service.
		/// </summary>
		public void Load()
		{
			using(DiagTiming.TimingScope t = DiagTiming.TimingScope.Create(
				string.Format("Load-{0}", this.Name), this._diagOption))
			{
				this.Log.Debug(GlobalResources.Logging.LOG_METHOD_START);

				try
				{
					// Double-checked under SyncLock so that concurrent first readers run OnLoad
					// only once; _cachedItems is volatile for the unlocked read.
					if(_cachedItems == null)
					{
						lock(this.SyncLock)
						{
							if(_cachedItems == null)
							{
								// Grab a snapshot of the current timestamp from the database.
								// If the database is successfully pinged, a valid list will be returned.
								List<T> newItems = new List<T>();
								t.SetMark("Created new cached items list.");

								// The stamp is taken before OnLoad. A change made during the load
								// then shows up as a newer stamp at the next check, rather than
								// being missed.
								_preloadedStamp = DateTime.MinValue;
								_stamp = this.GetCacheStamp();
								t.SetMark(
									string.Format("Retrieved cache stamp: {0}", _stamp));

								// Load the data from the database.  We plug into this
								// method so we can check stamp -> then reload without race
								// conditions (hey, this is kind of like a transaction overall huh?)

								// Measure performance
								DateTime startTime = DateTime.Now;

								_loaded = this.OnLoad(newItems);
								// Save the new items to our static cached items object.
								_cachedItems = newItems;
								_loading = false;

								if(_loaded.Value)
								{
									if(this.Log.IsInfoEnabled)
										this.Log.InfoFormat("Loading {0} cache with {2} items took {1}",
											this.Name, DateTime.Now.Subtract(startTime), _cachedItems.Count);
								}
								else
								{
									if(this.Log.IsErrorEnabled)
										this.Log.ErrorFormat("Failed to load cache [{0}]. [{1}]",
											this.Name, _loaded.Reason.ToString());
								}
							}
						}
					}
					// Throws NullReferenceException if OnLoad never ran because the list was
					// already present but null. That cannot happen, since the outer check guards
					// it.
					t.SetMark(string.Format("Loaded [{0}] items.", _cachedItems.Count));
					_lastCheck = DateTime.Now;
					t.SetMark("Tracked last check time.");
				}
				catch(Exception e)
				{
					_loaded = false;
					_loaded.Reason.Append(e.Message);
					this.Log.Error(string.Format("Failed to load {0} cache.", this.Name), e);
					// Set the last check time regardless so we don't get stuck in a loop
					_lastCheck = DateTime.Now;
				}

				this.Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
			}
		}

		/// <summary>
		/// The time interval for checking the server for cache updates.
		/// </summary>
		protected TimeSpan CacheCheckInterval
		{
			get { return _checkInterval; }
			set { _checkInterval = value; }
		}

		/// <summary>
		/// The last timestamp of the cache on the service side.
		/// </summary>
		protected DateTime Stamp
		{
			get { return _stamp; }
		}

		/// <summary>
		/// Return the cache timestamp on the service side.
		/// </summary>
		/// <returns></returns>
		protected DateTime GetCacheStamp()
		{
			// Ping the data service to see if the reference data has changed by calling the single
			// GetCacheTimestamp web method.  The smallest possible bandwith overhead for this call
			// is three big > and < strings.
			try
			{
				// A negative check interval disables stamp lookups; the result is then MinValue,
				// which never triggers a reload.
				if(_checkInterval.TotalMilliseconds >= 0.0)
				{
					// OnGetCacheStamp must return a value in DateTime.ToBinary form, not raw ticks
					// from another clock.
					return DateTime.FromBinary(this.OnGetCacheStamp());
				}
			}
			catch(Exception e)
			{
				// A stamp failure marks the cache as not loaded, which moves checks onto the retry
				// interval and makes readers throw until a later load succeeds.
				_loaded = false;
				_loaded.Reason.Clear();
				_loaded.Reason.AppendFormat(
					"Failed to get stamp for {0} cache.", Name);
				this.Log.Error(_loaded.Reason.ToString(), e);
			}
			return DateTime.MinValue;
		}

		public T Find(Predicate<T> match)
		{
			return this.CachedItems.Find(match);
		}

		public List<T> FindAll(Predicate<T> match)
		{
			return this.CachedItems.FindAll(match);
		}

		public T FindLast(Predicate<T> match)
		{
			return this.CachedItems.FindLast(match);
		}

		public void ForEach(Action<T> action)
		{
			this.CachedItems.ForEach(action);
		}

		protected log4net.ILog Log
		{
			get
			{
				if(_log == null)
					_log = log4net.LogManager.GetLogger(this.GetType());
				return _log;
			}
		}

		public WhyBool IsLoaded
		{
			get { return new WhyBool(_loaded.Value, _loaded.Reason.ToString()); }
		}

		/// <summary>
		/// Iterates _cachedItems directly, so it does not trigger a load. On a never-loaded cache
		/// the list is null and the foreach throws.
		/// </summary>
		public void Dump(Stream stream, DumpCachedItemHandler<T> handler)
		{
			if(handler == null)
				handler = new DumpCachedItemHandler<T>(this.dumpItem<T>);

			foreach(T item in _cachedItems)
				handler(stream, item);

		}

		public void Dump(Stream stream, DumpCachedItemHandler<object> handler)
		{
			if(handler == null)
				handler = new DumpCachedItemHandler<object>(this.dumpItem<object>);

			foreach(T item in _cachedItems)
				handler(stream, item);
		}

		private void dumpItem<U>(Stream stream, U item)
		{
			// ASCII turns non-ASCII characters into '?', and no separator is written between
			// items.
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(item.ToString());
			stream.Write(bytes, 0, bytes.Length);
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Checks and makes sure the cache has been loaded.
		/// </summary>
		void checkLoaded()
		{
			if(!_loaded)
				throw new InvalidOperationException(
					String.Format(Resources.ERR_CACHE_NOTLOADED, Name,
					_loaded.Reason.ToString()));
		}

		/// <summary>
		/// Determines if a cache reload is required.  If we weren't able to grab
		/// a timestamp or we don't yet have a timestamp (occurs pre-load) or if
		/// our last snapshot doesn't match the current timestamp of the data, we
		/// need to reload the cache.
		/// </summary>
		/// <returns>Returns true if a reload is required.</returns>
		bool isReloadRequired()
		{
			// Consumes a stamp prefetched by IsReloadRequired at most once, then resets it to
			// MinValue. Either way _stamp becomes the latest known stamp.
			DateTime lastStamp = _stamp;
			if(_preloadedStamp == DateTime.MinValue)
				_stamp = this.GetCacheStamp();
			else
			{
				_stamp = _preloadedStamp;
				_preloadedStamp = DateTime.MinValue;
			}
			return _stamp > lastStamp;
		}

		/// <summary>
		/// Loaded caches use the check interval, failed ones the retry interval. With the defaults,
		/// for example, a failed cache is polled every 60 s instead of every 10 s.
		/// </summary>
		bool shouldCheck()
		{
			return
				(_loaded.Value && DateTime.Now.Subtract(_lastCheck) >= _checkInterval) ||
				(!_loaded.Value && DateTime.Now.Subtract(_lastCheck) >= _retryInterval);
		}

		/// <summary>
		/// Check to see if the cached values need to be reloaded.  If a reload
		/// is required, the old cache is thrown away and we go through the load
		/// process to get a new cache.
		/// </summary>
		void checkAndReload()
		{
			// If we haven't loaded, clear the stored stamp so that any stamp
			// that can be read triggers a retry load, while a failed stamp
			// lookup still leaves the error state.
			if(!_loaded.Value)
				_stamp = DateTime.MinValue;

			// Save the current timestamp so we could see if
			// this method has been run again.
			DateTime lastTimestamp = _stamp;

			if(this.isReloadRequired())
			{
				if(this.Log.IsDebugEnabled)
					this.Log.DebugFormat("Loading the {0} cache for a {1}.",
						this.Name, _loaded ? "normal refresh" : "retry load");
				this.reinit();
				this.Load();
				this.OnReloaded();
			}
			else
			{
				if(this.Log.IsDebugEnabled)
					this.Log.DebugFormat("isReloadRequired returned FALSE." +
						"  Preloaded Stamp = [{0}] Previous Stamp = [{1}], Current Stamp = [{2}]",
						_preloadedStamp, lastTimestamp, _stamp);
			}
		}

		/// <summary>
		/// The _loading guard stops a second reinit from clearing a list that is already being
		/// rebuilt. Load resets it only when it actually builds a new list.
		/// </summary>
		void reinit()
		{
			if(!_loading)
			{
				_loading = true;
				_loaded = new WhyBool(false, "Reloading");
				_cachedItems = null;
			}
		}
		#endregion

		#region Private Members
		private log4net.ILog _log = null;
		private volatile List<T> _cachedItems = null;
		private volatile WhyBool _loaded = false;
		private DateTime _stamp = DateTime.MinValue;
		private DateTime _preloadedStamp = DateTime.MinValue;
		private DateTime _lastCheck;
		private TimeSpan _checkInterval = new TimeSpan(0, 0, 10);
		private TimeSpan _retryInterval = new TimeSpan(0, 1, 0);
		private RalmeNex.Diagnostics.ThreadGlobalScopeOption _diagOption
			= RalmeNex.Diagnostics.ThreadGlobalScopeOption.Off;
		protected object SyncLock = new object();
		private volatile bool _loading = false;
		#endregion

		#region Protected Members
		protected RalmeNex.Diagnostics.ThreadGlobalScopeOption TimingOption
		{
			get { return _diagOption; }
			set { _diagOption = value; }
		}
		#endregion
	}
}
