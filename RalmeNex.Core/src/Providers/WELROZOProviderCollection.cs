/*
 * Restricts a ProviderCollection to providers of type T: lookups by name come back cast to T, and
 * adding any other provider type is rejected.
 */
using System;
using log4net;
using System.Configuration.Provider;

namespace RalmeNex.Providers
{
    /// <summary>
    /// Strongly typed Collection for Provider objects
    /// </summary>
    /// <typeparam name="T">ProviderBase</typeparam>
    public class WELROZOProviderCollection<T> : ProviderCollection where T : ProviderBase
    {
        public new T this[string name]
        {
            get { return (T)base[name]; }
        }

        /// <summary>
        /// Throws for a null provider or one that is not a T. The final call binds to the more
        /// specific Add(T), so it does not recurse.
        /// </summary>
        public override void Add(ProviderBase provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            if (!(provider is T))
                throw new ArgumentException(
                                             string.Format(Resources.ERR_WRONG_ARG_TYPE, typeof(T), provider.GetType())
                                            );

            Add((T)provider);
        }

        public void Add(T provider)
        {
            base.Add(provider);
        }
    }
}
