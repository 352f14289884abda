// Stand-in for ServiceStack v3 (written from this repository's callers): the cache that keeps the
// sessions (ServiceStack.CacheAccess, .Providers).
using System;
using System.Collections.Concurrent;

namespace ServiceStack.CacheAccess
{
    public interface ICacheClient
    {
        /// <summary>Gives default(T) for a missing or expired key.</summary>
        T Get<T>(string key);
        bool Set<T>(string key, T value, TimeSpan expiresIn);
    }
}

namespace ServiceStack.CacheAccess.Providers
{
    /// <summary>An in-process cache whose entries expire.</summary>
    public class MemoryCacheClient : ICacheClient
    {
        private readonly ConcurrentDictionary<string, Tuple<object, DateTime>> _entries = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

        public T Get<T>(string key)
        {
            Tuple<object, DateTime> entry;
            if (!_entries.TryGetValue(key, out entry))
                return default(T);
            if (entry.Item2 <= DateTime.UtcNow)
            {
                _entries.TryRemove(key, out entry);
                return default(T);
            }
            return entry.Item1 is T ? (T)entry.Item1 : default(T);
        }

        public bool Set<T>(string key, T value, TimeSpan expiresIn)
        {
            _entries[key] = Tuple.Create((object)value, DateTime.UtcNow.Add(expiresIn));
            return true;
        }
    }
}
