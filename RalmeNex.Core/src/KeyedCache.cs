using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.IO;
using log4net;
using RalmeNex.Diagnostics.Timing;
using RalmeNex.Diagnostics;
using RalmeNex.Logic;

namespace RalmeNex
{
	/// <summary>
	/// A more specialized template for possibly large caches that require 
	/// classification or quick lookup by string or numeric key. This caches one
	/// of T items, searchable by U numeric or string values in addition to allowing 
	/// the developer to override the caching lists with specific items. The 
	/// default developer installed cache lists take precedence over the generic ones.
	/// </summary>
	/// <typeparam name="T">The type of the cached item to manage.</typeparam>
	/// <typeparam name="U">The type of the indexed item to manage.</typeparam>
	public abstract class KeyedCache<T, U> : ICache<T>
	{
		#region Constructors

		/// <summary>
		/// Starts unloaded with an "uninitialised" reason, so a read before the first Load fails in
		/// checkLoaded with a readable message instead of returning an empty list.
		/// </summary>
		protected KeyedCache()
		{
			// assume the worst...
			_loaded = false;
			_loaded.Reason.AppendFormat(Resources.ERR_CACHE_NOTLOADED, Name, Resources.ERR_CACHE_NOTLOADED_UNINIT);

			// Optionally configure from element…
			uint? checkIntervalSetting = Utilities.GetConfigurationSettingUInt32("jaguar.cache.checkinterval");
			// Both intervals are configured in whole seconds; when a setting is absent the field
			// initialisers stay in force, 10 seconds for polling and 1 minute for retrying.
			if (checkIntervalSetting.HasValue) _checkInterval = TimeSpan.FromSeconds(checkIntervalSetting.Value);

			uint? retryIntervalSetting = Utilities.GetConfigurationSettingUInt32("jaguar.cache.retryinterval");
			if (retryIntervalSetting.HasValue) _retryInterval = TimeSpan.FromSeconds(retryIntervalSetting.Value);
		}

		#endregion Constructors

		#region Members

		protected abstract U OnGetId(T cachedItem);
		protected abstract string OnGetKey(T cachedItem);
		protected abstract WhyBool OnLoad(List<T> listToFill);
		protected abstract long OnGetCacheStamp();
		protected abstract void OnReload(NameValueCollection config);

		#region Local Cache

		/// <summary>
		/// Both indices are replaced or rebuilt on each load, so callers must not keep a reference
		/// across a reload and expect it to stay current.
		/// </summary>
		private volatile Dictionary<string, T> _stringIndex = null;
		private volatile Dictionary<U, T> _numericIndex = null;

		// It is volatile so that we create new instances of these lists during Reload rather than clearing the old lists.
		private volatile List<T> _cachedItems = null;
		/// <summary>
		/// Converted implicitly from bool; Reason carries the text shown when a read finds the
		/// cache not loaded.
		/// </summary>
		private volatile WhyBool _loaded = false;
		private DateTime _stamp = DateTime.MinValue;
		private DateTime _lastCheck;
		/// <summary>
		/// Set when IsReloadRequired has seen a newer stamp but the reload has not yet completed,
		/// so the next call still reports true even though _stamp already holds the new value.
		/// </summary>
		private bool _stampPreloaded = false;

		#endregion Local Cache

		#region Control Parameters

		//This value is the time interval between checks to the database for
		//new data, i.e. the time between polls.
		private TimeSpan _checkInterval = new TimeSpan(0, 0, 10);

		//This is the interval at which we will do a hardcore retry on a failed
		//initial load of the cache.
		private TimeSpan _retryInterval = new TimeSpan(0, 1, 0);

		#endregion Control Parameters

		/// <summary>
		/// Any timing scopes created as part of this cache instance, but not otherwise
		/// associated with an explicit thread, will go to this scope option.
		/// </summary>
		private ThreadGlobalScopeOption _diagOption = default(ThreadGlobalScopeOption);

		/// <summary>
		/// Synchronization lock object for this cache instance.
		/// </summary>
		protected object SyncLock = new object(); // Subclasses should use this too.
		/// <summary>
		/// Guards reinit so that two threads spotting staleness together do not both wipe the list;
		/// it is cleared only once Load has installed a new list.
		/// </summary>
		private volatile bool _loading = false;

		#endregion Members

		#region Properties

		/// <summary>
		/// The unique cache name identifier.
		/// </summary>
		public abstract CacheName Name { get; }

		/// <summary>
		/// For any timing scopes created as part of this cache instance, but not
		/// explicitly part of another thread, they can go to a global scope option.
		/// </summary>
		protected ThreadGlobalScopeOption TimingOption
		{
			get { return _diagOption; }
			set { _diagOption = value; }
		}

		/// <summary>
		/// Note that the client should NOT use <code>List&lt;U&gt;</code> as the return value of a Property.
		/// Returning a List on a property is not such a good idea because it requires the caller to Lock the
		/// whole thing once it gets accessed, otherwise the data could become corrupt.  You can easily get
		/// null reference exceptions because the property values could return a null during access time,
		/// when the property does not require a Lock(lists are only written at initialization.  Since I do not
		/// want the user to come by and Lock the list at access time, I will return something that does
		/// not require a lock, it implements list or hashtable, but returns an immutable object that cannot 
		/// be manipulated, very clean and a good way to enforce that the behavior cannot change.
		/// Example:
		/// <code>
		/// Key items:
		/// ReadOnlyCollection items = MyCache.UserNameCache;
		/// IEnumerator enumerator = items.GetEnumerator();
		/// while(enumerator.MoveNext())
		/// {
		///     User user = (User)enumerator.Current;
		///     Console.WriteLine(user.LoginName);
		/// }
		/// </code>
		/// </summary>
		protected virtual List<T> CachedItems
		{
			get
			{
				#region logging
				Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
				#endregion
				// A null list means never loaded or wiped by reinit; Load is double-checked under
				// SyncLock, so only one thread fills it.
				if (_cachedItems == null)
				{
					// Smart place to lock data. This allows us to fake/mock the cache and put
					// array lists directly in. After a failed load the retry interval applies.
					if (_loading || shouldCheck()) Load();
				}
				else
				{
					if (shouldCheck())
					{
						checkAndReload();
						// The check time is stamped after the reload, so the next poll waits a
						// full interval from when this one finished.
						_lastCheck = DateTime.Now;
					}
				}
				// Throws InvalidOperationException when loading failed, so callers never receive a
				// list that only partly loaded.
				checkLoaded();
				// A reinit on another thread may clear the list after the check, so the list is
				// read once and loaded again if it has gone.
				List<T> items = _cachedItems;
				while (items == null)
				{
					Load();
					checkLoaded();
					items = _cachedItems;
				}
				#region logging
				Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
				#endregion
				return items;
			}
		}

		/// <summary>
		/// A convenience wrapper for our <code>List&lt;T&gt;</code> cache.
		/// <remarks>
		/// If the list couldn't be loaded, we throw InvalidOperationException for safety/sanity.
		/// </remarks>
		/// </summary>
		public ReadOnlyCollection<T> ReadOnlyItems { get { return CachedItems.AsReadOnly(); } }

		/// <summary>
		/// Lets you know if you need to call reload.  This will be used by the Simple Cache to determine 
		/// when to go out and reload itself, this method is also used by programs that use a cache to 
		/// see if it has changed since it was loaded, so they can perform a reload and vice versa.
		/// </summary>
		public bool IsReloadRequired()
		{
			bool reloadRequired = false;
			// The first call after staleness is detected consumes the flag and returns true
			// without querying the stamp again.
			if (_stampPreloaded)
			{
				reloadRequired = true;
				_stampPreloaded = false;
			}
			else
			{
				DateTime loadedDateTime = this._stamp;
				// GetCacheStamp overwrites _stamp, which is why the old value is copied first;
				// when the stamp query fails, _stamp keeps its old value and no reload is
				// reported.
				GetCacheStamp(); // Update _stamp const each time this method gets called.
				reloadRequired = _stamp > loadedDateTime;
				if (reloadRequired) _stampPreloaded = true;
			}

			return reloadRequired;
		}

		#region Cache Indices

		/// <summary>
		/// returns the numeric index to the cached items list.  Should not be changed by any customizations.
		/// </summary>
		protected Dictionary<U, T> NumericIndex
		{
			get
			{
				// These getters poll but do not force an initial Load, so they return null until
				// CachedItems or Load has run.
				if (shouldCheck()) checkAndReload();
				return _numericIndex;
			}
		}

		/// <summary>
		/// returns the string index to the cached items list.  Should not be changed by any customizations.
		/// </summary>
		protected Dictionary<string, T> StringIndex
		{
			get
			{
				if (shouldCheck()) checkAndReload();
				return _stringIndex;
			}
		}

		/// <summary>
		/// Subclasses may override this method to add behavior after the indices have been built.
		/// </summary>
		/// <param name="cachedItems">The cached items list.</param>
		protected virtual void OnBuildIndicesComplete(List<T> cachedItems)
		{
		}

		#endregion Cache Indices

		/// <summary>
		/// Returns the count of the objects.
		/// </summary>
		public int Count
		{
			get { return (_cachedItems == null ? 0 : _cachedItems.Count); }
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Any subclass that wishes to allow developers the ability to customize their cache operations
		/// for using something like JRUN Admin should override this and use it.
		/// </summary>
		public void Reload(NameValueCollection config)
		{
			using (TimingScope timer = TimingScope.Create(String.Format("Reload-{0}", Name), _diagOption))
			{
				#region logging
				Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
				#endregion
				// Order matters: reinit clears the list so that Load really reloads, and OnReload
				// must apply the new config before the data is read.
				reinit();
				OnReload(config);
				Load();
				#region logging
				Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
				#endregion
			}
		}

		/// <summary>
		/// Should not be called by any subclass customizations.  This method loads the (empty) cache with all the data.
		/// </summary>
		public void Load()
		{
			using (TimingScope timer = TimingScope.Create(String.Format("Load-{0}", Name), _diagOption))
			{
				#region logging
				Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
				#endregion
				try
				{
					// The first check avoids taking the lock on every call once loaded; the
					// second, inside the lock, stops a thread that waited on the lock from loading
					// a second time.
					if (_cachedItems == null)
					{
						lock (SyncLock)
						{
							if (_cachedItems == null)
							{
								List<T> tmpCachedItems = new List<T>();
								timer.SetMark("Created new cached items list.");

								// The stamp is read before the data, so a change made while OnLoad
								// runs leaves a stamp older than the store and triggers another
								// reload later rather than being missed.
								GetCacheStamp();
								timer.SetMark(String.Format("Retrieved cache stamp: {0}", _stamp));
								DateTime overallTime = DateTime.Now;
								DateTime buildIndexTime = DateTime.MinValue;
								// A load reported as failed still installs whatever OnLoad added,
								// but readers going through CachedItems are refused by
								// checkLoaded.
								_loaded = OnLoad(tmpCachedItems);

								DateTime loadTime = DateTime.Now;
								BuildIndices(tmpCachedItems);
								// The list is published only after the indices are built, so a
								// reader that sees a non-null list also finds indices for it.
								_cachedItems = tmpCachedItems;
								buildIndexTime = DateTime.Now;

								//This is the flag that a thread is currently loading the cache; loading is done, 
								//so make sure that the other threads know this.
								_loading = false;

								// The placeholders are out of order on purpose: {3} is the count,
								// {1} is the total and {2} is the index time alone.
								_log.InfoFormat("Loading {0} cache with {3} items took {1} and building indices took {2}", Name, buildIndexTime.Subtract(overallTime), buildIndexTime.Subtract(loadTime), _cachedItems.Count);
							}
						}
					}
					timer.SetMark(String.Format("Loaded [{0}] items.", _cachedItems.Count));
					_lastCheck = DateTime.Now;
					timer.SetMark("Tracked last check time.");
				}
				catch (Exception exc)
				{
					// A failure leaves the list null and restarts the retry timer, so shouldCheck
					// waits the retry interval before trying again.
					_loaded = false;
					_loaded.Reason.Append(exc.Message);
					Log.Error(String.Format("Failed to load {0} cache.", Name), exc);
					_lastCheck = DateTime.Now;
					_loading = false;
				}
				#region logging
				Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
				#endregion
			}
		}

		/// <summary>
		/// Gets/Sets the cache check interval.
		/// </summary>
		protected TimeSpan CacheCheckInterval
		{
			get { return _checkInterval; }
			set { _checkInterval = value; }
		}

		/// <summary>
		/// Gets the cache timestamp.
		/// </summary>
		protected DateTime Stamp { get { return _stamp; } }

		/// <summary>
		/// Calls into the subclass customizations to get the current time
		/// stamp, so that it can be compared against our saved time stamp
		/// to see if the cache is stale and requires a reload.
		/// </summary>
		protected void GetCacheStamp()
		{
			try
			{
				// Any interval, zero included, passes this test; only a negative interval skips
				// refreshing the stamp.
				if (_checkInterval.TotalMilliseconds >= 0)
					_stamp = DateTime.FromBinary(OnGetCacheStamp());
			}
			catch (Exception exc)
			{
				_loaded = false;
				_loaded.Reason.Clear();
				_loaded.Reason.AppendFormat("Failed to get stamp for {0} cache.", Name);
				Log.Error(_loaded.Reason.ToString(), exc);
			}
		}

		///<summary>
		/// Calls into the subclass customizations to get the 
		/// unique numeric id for the cached item.
		///</summary>
		protected U GetId(T cachedItem)
		{
			return OnGetId(cachedItem);
		}

		protected string GetKey(T cachedItem)
		{
			return OnGetKey(cachedItem);
		}

		/// <summary>
		/// Builds the indices.
		/// </summary>
		protected void BuildIndices(List<T> cachedItems)
		{
			Stopwatch timer = new Stopwatch();
			timer.Start();
			// Fresh dictionaries are filled privately and published only when complete, so
			// readers never see a partly built index.
			Dictionary<U, T> numericIndex = new Dictionary<U, T>();
			Dictionary<string, T> stringIndex = new Dictionary<string, T>();

			long mgid0 = 0, mgid1 = 0, mic1 = 0, mis1 = 0, mgk0 = 0, mgk1 = 0, mio1 = 0;
			long mgidt = 0, micit = 0, mist = 0, mgkt = 0, miot = 0;
			foreach (T item in cachedItems)
			{
				mgid0 = timer.ElapsedMilliseconds;
				//get our id
				U id = GetId(item);
				mgid1 = timer.ElapsedMilliseconds;

				bool containsKey = numericIndex.ContainsKey(id);
				mic1 = timer.ElapsedMilliseconds;
				// On a duplicate id or key the first item in list order wins, and later duplicates
				// can be found only by scanning the list.
				if (!containsKey)
				{
					numericIndex.Add(id, item);
				}
				mis1 = timer.ElapsedMilliseconds;

				//Cache in our string hashtable for protection
				// anyone else will only have the string to work with.
				mgk0 = timer.ElapsedMilliseconds;
				string key = GetKey(item);
				mgk1 = timer.ElapsedMilliseconds;
				if (!stringIndex.ContainsKey(key))
					stringIndex.Add(key, item);
				mio1 = timer.ElapsedMilliseconds;
				// Each mark is taken in whole milliseconds, so with many fast items these sums
				// mostly read zero and are rough figures only.
				mgidt += mgid1 - mgid0; micit += mic1 - mgid1; mist += mis1 - mic1; mgkt += mgk1 - mgk0; miot += mio1 - mgk1;
			}
			
			_numericIndex = numericIndex;
			_stringIndex = stringIndex;
			TimeSpan baseTime = timer.Elapsed;
			OnBuildIndicesComplete(cachedItems);
			timer.Stop();
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("Core BuildIndices took [{0}]  ({2} ms for GetId, {6} for numeric cache lookup, {3} ms for numeric cache insert, {4} ms for GetKey, {5} for string cache) and OnBuildIndicesComplete (subclass hooks) took [{1}].", baseTime, timer.Elapsed - baseTime, mgidt, mist, mgkt, miot, micit);
			}
		}

		/// <summary>
		/// Searches for an element that matches the conditions defined by the specified predicate, and returns the first occurrence within the entire <code>List&lt;T&gt;</code> .
		/// </summary>
		public T Find(Predicate<T> match) { return CachedItems.Find(match); }
		/// <summary>
		/// Retrieves all the elements that match the conditions defined by the specified predicate.
		/// </summary>
		public List<T> FindAll(Predicate<T> match) { return CachedItems.FindAll(match); }
		/// <summary>
		/// Searches for an element that matches the conditions defined by the specified predicate, and returns the last occurrence within the entire <code>List&lt;T&gt;</code> .
		/// </summary>
		public T FindLast(Predicate<T> match) { return CachedItems.FindLast(match); }
		/// <summary>
		/// Performs the specified action on each element of the <code>List&lt;T&gt;</code> .
		/// </summary>
		public void ForEach(Action<T> action) { CachedItems.ForEach(action); }


		#endregion Methods

		#region Logging

		/// <summary>
		/// Static in a generic class, so there is one logger per closed KeyedCache&lt;T,U&gt;,
		/// named after whichever subclass asked first.
		/// </summary>
		private static ILog _log = null;
		///<summary>
		/// The standard cached logger
		///</summary>
		protected ILog Log { get { if (_log == null) _log = LogManager.GetLogger(this.GetType()); return _log; } }

		#endregion Logging

		public WhyBool IsLoaded { get { return _loaded; } }

		#region Debuggables

		public void Dump(Stream stream, DumpCachedItemHandler<Object> handler)
		{
			if (handler == null)
			{
				handler = new DumpCachedItemHandler<Object>(dumpItem<Object>);
			}

			// Dumps read the raw list without loading or locking, and fail when the cache has
			// never been loaded.
			foreach (var item in _cachedItems)
			{
				handler(stream, item);
			}
		}

		public void Dump(Stream stream, DumpCachedItemHandler<T> handler)
		{
			if (handler == null)
			{
				handler = new DumpCachedItemHandler<T>(dumpItem<T>);
			}

			foreach (var item in _cachedItems)
			{
				handler(stream, item);
			}
		}

		private void dumpItem<T0>(Stream stream, T0 item)
		{
			// ASCII encoding turns any character outside ASCII into '?', with no separator written
			// between items.
			byte[] buffer = System.Text.Encoding.ASCII.GetBytes(item.ToString());
			stream.Write(buffer, 0, buffer.Length);
		}

		#endregion Debuggables

		#region Helpers

		private void checkLoaded()
		{
			if (!_loaded) throw new InvalidOperationException(String.Format(Resources.ERR_CACHE_NOTLOADED, Name, _loaded.Reason.ToString()));
		}

		/// <summary>
		/// Returns true if we should check.  A check is necessary if: we are loaded and we're outside of our check interval or we're not loaded and we've waiting at least our retry interval.
		/// </summary>
		private bool shouldCheck()
		{
			//This method decides how often the cache has to be checked for a reload.  If we have tons of objects up there, this gets killed performance-wise.  
			//It has the two decisions of whether or not the cache has been successfully loaded the first time or not, and decides whether or not it needs to poll the database
			//depending on what stage we are in.
			return (_loaded.Value && DateTime.Now.Subtract(_lastCheck) >= _checkInterval) || (!_loaded.Value && DateTime.Now.Subtract(_lastCheck) >= _retryInterval);
		}

		private void checkAndReload()
		{
			// Only when unloaded: the stamp is cleared so that any stamp that can be read brings a
			// retry load, while a failed stamp lookup leaves the error state.
			if (!_loaded.Value)
				_stamp = DateTime.MinValue;
			if (IsReloadRequired())
			{
				// The Log property creates the logger if no earlier access has done so.
				if (Log.IsDebugEnabled)
				{
					Log.DebugFormat("Loading the {0} cache for a {1}.",
						Name, (_loaded ? "normal refresh" : "retry load")
					);
				}
				reinit();
				Load();
			}
		}

		private void reinit()
		{
			// When a reload is already in progress this does nothing, and the caller's Load sees
			// the list still null and blocks on SyncLock behind it.
			if (!_loading)
			{
				_loading = true;
				_loaded = new WhyBool(false, "Reloading");
				_cachedItems = null;
			}
		}

		#endregion Helpers
	}
}
