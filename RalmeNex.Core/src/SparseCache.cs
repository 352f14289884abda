/*
 * Keeps a keyed cache of items that a subclass loads on demand through OnGet, each item wrapped in
 * a facade that records when it was cached or whether it was invalidated. Get serves a stored item
 * unless it is missing, invalidated, older than AgeInterval or a reload is forced; otherwise it
 * calls OnGet and stores, replaces or drops the entry. The invalidation methods only mark entries
 * invalid and do not remove them, so the next Get for that key reloads it. Find, FindAll and
 * ReadOnlyItems skip invalidated entries, while ForEach and Count include them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using RalmeNex.Diagnostics;

namespace RalmeNex {
    /// <summary>
    /// Derives from MarshalByRefObject so that it can be reached across remoting boundaries; T must
    /// supply IsMatch, which OnInvalidateEntry uses.
    /// </summary>
    [Serializable]
    public abstract class SparseCache<T, U> : MarshalByRefObject, ISparseCache<T, U> where T : ICachedItemComparer<T> {
        /// <summary>
        /// Static, so a single logger is shared by every closed generic type built from this class.
        /// </summary>
        private static log4net.ILog _log = null;
        /// <summary>
        /// Created on first use by CachedItems; Count reads this field directly so that it can
        /// report zero without creating the dictionary.
        /// </summary>
        private ConcurrentDictionary<U, CachedFacade<T>> _cachedItems = null;
        /// <summary>
        /// Stays at TimeSpan.Zero unless a subclass sets AgeInterval, and at zero entries never
        /// age.
        /// </summary>
        private TimeSpan _ageInterval = TimeSpan.Zero;
        /// <summary>
        /// Pairs an item with its cache time, and DateTime.MinValue in that time marks the entry
        /// invalid.
        /// </summary>
        [Serializable]
        protected class CachedFacade<V> {
            private V _item;
            private DateTime _cachedTime;
            public CachedFacade(V item) {
                _item = item;
                _cachedTime = DateTime.Now;
            }

            public V Item {
                get { return _item; }
                set { _item = value; }
            }

            public DateTime CachedTime {
                get { return _cachedTime; }
            }

            public bool IsValid
            {
                get { return _cachedTime != DateTime.MinValue; }
            }

            /// <summary>
            /// Aged only when the interval is positive and more time has passed than it allows;
            /// with a 5 minute interval, an entry cached 6 minutes ago is aged.
            /// </summary>
            public bool IsAged(TimeSpan ageInterval) {
                return (ageInterval > TimeSpan.Zero && (DateTime.Now.Subtract(_cachedTime) > ageInterval));
            }

            public void Invalidate() {
                _cachedTime = DateTime.MinValue;
            }

            public void MarkValid() {
                _cachedTime = DateTime.Now;
            }
        }

        public abstract CacheName Name {
            get;
        }

        /// <summary>
        /// A default(T) result counts as a failed load, and Get then stores nothing.
        /// </summary>
        protected abstract T OnGet(U key);
        protected abstract string OnGetKeyDescriptor(U key);
        protected abstract string OnGetItemDescriptor(T item);

        protected SparseCache() {
        }

        /// <summary>
        /// Builds the logger from the runtime type of the first instance that asks for it.
        /// </summary>
        protected log4net.ILog Log {
            get {
                if (_log == null)
                    _log = log4net.LogManager.GetLogger(GetType());
                return _log;
            }
        }

        protected virtual ConcurrentDictionary<U, CachedFacade<T>> CachedItems {
            get {
                if (_cachedItems == null)
                    _cachedItems = new ConcurrentDictionary<U, CachedFacade<T>>();
                return _cachedItems;
            }
        }

        /// <summary>
        /// Stops after the first facade whose item matches, so only one entry is invalidated even
        /// if several would match.
        /// </summary>
        protected virtual void OnInvalidateEntry(T match) {
            if (Log.IsDebugEnabled) {
                Log.DebugFormat("Invalidating entry [{0}]...", match);
            }
            foreach (var facade in CachedItems.Values) {
                if (match.IsMatch(facade.Item)) {
                    facade.Invalidate();
                    break;
                }
            }
        }

        /// <summary>
        /// Invalidates every entry whose item passes the predicate and counts them for the debug
        /// log.
        /// </summary>
        protected virtual void OnInvalidateEntries(Predicate<T> match) {
            if (Log.IsDebugEnabled) {
                Log.Debug("Invalidating entries...");
            }
            int cnt = 0;
            foreach (var facade in CachedItems.Values) {
                if (match(facade.Item)) {
                    ++cnt;
                    if (Log.IsDebugEnabled) {
                        Log.Debug(string.Format("\t...invalidating {0}.", facade.Item));
                    }
                    facade.Invalidate();
                }
            }
            if (Log.IsDebugEnabled) {
                Log.Debug(string.Format("...{0} total entries invalidated.", cnt));
            }
        }

        public T Remove(U key) {
            string keyDescriptor = string.Empty;
            string keyType = string.Empty;
            // Key descriptors are built only when debug logging is on, which leaves both strings
            // empty otherwise.
            if (Log.IsDebugEnabled) {
                keyDescriptor = OnGetKeyDescriptor(key);
                keyType = key.GetType().Name;
                Log.DebugFormat("Removing item ({0}): [{1}]", keyType, keyDescriptor);
            }
            CachedFacade<T> facade;
            bool removed = CachedItems.TryRemove(key, out facade);
            if (facade != null && removed) {
                if (Log.IsDebugEnabled) {
                    Log.DebugFormat("Item ({0}) removed [{1}]; [{2}]", keyType, keyDescriptor, facade.ToString());
                }
            }
            else {
                if (Log.IsDebugEnabled) {
                    Log.DebugFormat("Cannot remove ({0}): [{1}], not in cache; [{2}]", keyType, keyDescriptor, facade == null ? "<null>" : facade.ToString());
                }
            }
            // Returns the removed item, or default(T) when the key was absent.
            return facade == null ? default(T) : facade.Item;
        }

        /// <summary>
        /// Subclasses can override this to change when Get treats an entry as stale.
        /// </summary>
        protected virtual bool OnIsOld(CachedFacade<T> entry) {
            return isOld(entry);
        }

        /// <summary>
        /// Includes invalidated entries, since invalidation does not remove them.
        /// </summary>
        public int Count {
            get {
                if (_cachedItems == null)
                    return 0;
                return _cachedItems.Count;
            }
        }

        public TimeSpan AgeInterval {
            get { return _ageInterval; }
            protected set { _ageInterval = value; }
        }

        public T Get(U key) {
            return Get(key, false);
        }

        /// <summary>
        /// With forceReload true, OnGet is called even when a fresh entry exists.
        /// </summary>
        public T Get(U key, bool forceReload) {
            try {
                using (var perf = Diagnostics.Timing.TimingScope.Create(string.Format("SparseCache({0}).Get(key{1})", Name, forceReload ? ", forceReload" : string.Empty))) {
                    var descr = OnGetKeyDescriptor(key);
                    CachedFacade<T> entry = null;
                    CachedItems.TryGetValue(key, out entry);
                    T retval;
                    // hasEntry is true when no entry was found for the key.
                    bool hasEntry = (entry == null);
                    // A reload is needed when it is forced, when there is no entry, or when
                    // OnIsOld reports the entry invalid or aged.
                    if (forceReload || hasEntry || OnIsOld(entry)) {
                        if (Log.IsInfoEnabled) {
                            if (forceReload) Log.InfoFormat("Reloading forced for{1} item: {0} with {2} items cached.", descr, hasEntry ? " missing" : string.Empty, CachedItems.Count);
                            else if (hasEntry) Log.InfoFormat("Cache miss on {0} with {1} items cached.", descr, CachedItems.Count);
                        }
                        // Reads the entry again and repeats the test before loading, so a call
                        // that finds the entry already refreshed returns it without calling OnGet.
                        CachedItems.TryGetValue(key, out entry);
                        hasEntry = (entry == null);
                        if (forceReload || hasEntry || OnIsOld(entry)) {
                            retval = OnGet(key);
                            perf.SetMark(string.Format("OnGet({0}) complete", descr));
                            // When OnGet gives default(T), an existing entry for the key is
                            // removed so the next Get tries to load again; a missing key stays
                            // missing.
                            if (EqualityComparer<T>.Default.Equals(retval, default(T))) {
                                if (Log.IsInfoEnabled)
                                    Log.InfoFormat("Unable to {1}populate cache for {0}.", descr, hasEntry ? string.Empty : "re-");
                                if (!hasEntry) {
                                    CachedItems.TryRemove(key, out entry);
                                }
                            }
                            else {
                                // No entry yet, so a new facade is stored, stamped with the
                                // current time by its constructor.
                                if (hasEntry) {
                                    if (Log.IsInfoEnabled)
                                        Log.InfoFormat("Cache populated for {0}", OnGetItemDescriptor(retval));
                                    CachedItems[key] = new CachedFacade<T>(retval);
                                    perf.SetMark("Item added to cache.");
                                }
                                else {
                                    //replace...
                                    if (Log.IsInfoEnabled)
                                        Log.InfoFormat("Cache re-populated {1}for {0}", OnGetItemDescriptor(retval), forceReload ? "(forced) " : string.Empty);
                                    // An existing facade is reused: its item is replaced and
                                    // MarkValid stamps the current time, which clears any
                                    // invalidation and restarts its age.
                                    entry.Item = retval;
                                    entry.MarkValid();
                                    perf.SetMark(string.Format("Item {0} and updated in the cache.", forceReload ? "force reloaded" : "aged out"));
                                }
                            }
                        }
                        else {
                            // The second test found the entry usable, so it is returned without
                            // calling OnGet.
                            retval = entry.Item;
                        }
                    }
                    else {
                        // Fast path: the entry exists, is valid and has not aged.
                        retval = entry.Item;
                    }
                    return retval;
                }
            }
            catch (Exception e) {
                // Logs with the cache name, and the bare throw rethrows the same exception with
                // its stack trace.
                Log.Error(string.Format("Failure while accessing {0} cache.", Name), e);
                throw;
            }
        }

        /// <summary>
        /// Unlike Find, this tests whole facades, invalid ones included, and returns the first
        /// match or null.
        /// </summary>
        protected CachedFacade<T> FindCacheEntry(Predicate<CachedFacade<T>> match) {
            CachedFacade<T> retval = null;
            foreach(var facade in CachedItems.Values) {
                if (match(facade)) {
                    retval = facade;
                    break;
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns the first valid item that matches, or default(T) when none does.
        /// </summary>
        public T Find(Predicate<T> match) {
            T retval = default(T);
            foreach (var facade in CachedItems.Values) {
                if (facade.IsValid) {
                    if (match(facade.Item)) {
                        retval = facade.Item;
                        break;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns an empty list when nothing matches.
        /// </summary>
        public List<T> FindAll(Predicate<T> match) {
            List<T> retval = new List<T>();
            foreach (var facade in CachedItems.Values) {
                if (facade.IsValid) {
                    if (match(facade.Item))
                        retval.Add(facade.Item);
                }
            }
            return retval;
        }

        public T FindLast(Predicate<T> match) {
            T retval = default(T);
            foreach (var facade in CachedItems.Values) {
                if (facade.IsValid) {
                    if (match(facade.Item)) {
                        retval = facade.Item;
                        break;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Visits every stored item, including invalidated ones.
        /// </summary>
        public void ForEach(Action<T> action) {
            foreach (var facade in CachedItems.Values) {
                action(facade.Item);
            }
        }

        public void InvalidateEntries(Predicate<T> match) {
            OnInvalidateEntries(match);
        }

        /// <summary>
        /// Marks all entries invalid but keeps them, so each key reloads on its next Get.
        /// </summary>
        public void InvalidateEntries() {
            foreach (var facade in CachedItems.Values) {
                facade.Invalidate();
            }
        }

        public void InvalidateEntry(T match) {
            OnInvalidateEntry(match);
        }

        /// <summary>
        /// Builds a new snapshot of the valid items on each read; later cache changes do not show
        /// up in it.
        /// </summary>
        public ReadOnlyCollection<T> ReadOnlyItems {
            get { return new ReadOnlyCollection<T>(getCachedItems()); }
        }

        private List<T> getCachedItems() {
            List<T> retval = new List<T>();
            foreach (var facade in CachedItems.Values) {
                if (facade.IsValid) {
                    retval.Add(facade.Item);
                }
            }
            return retval;
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lifetime lease.
        /// </summary>
        public override object InitializeLifetimeService() {
            return null;
        }

        /// <summary>
        /// Old means invalidated or aged past _ageInterval; with the default zero interval, only
        /// invalidation makes an entry old.
        /// </summary>
        private bool isOld(CachedFacade<T> item) {
            return (!item.IsValid || item.IsAged(_ageInterval));
        }
     }
}
