using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Collections;
using log4net;
using RalmeNex.Remoting;

namespace RalmeNex.Remoting
{
    /// <summary>
    /// This helper class has been created so one can call the 
    /// singleton delegate without using a getType().GetMethod().Invoke()
    /// code: T object = remoting.GetObject&lt;T&gt;();
    /// is equivalent to;
    /// code: IMyType object = (IMyType)Activator.GetObject(typeof(IMyType), 
    ///                                  "tcp://Machine:int/MyObjectUri");
    /// </summary>
    public static class RemotingClientHelper
    {

        /// <summary>This is just logging to log4net</summary>
        private static ILog _log = LogManager.GetLogger(typeof(RemotingClientHelper));

        /// <summary>This flags whether the registered types have been cached</summary>
        private static volatile bool _initialized = false;

        /// <summary>
        /// WellKnown is how a singleton "factory" is supposed to be created
        /// This is a dynamic way to specify any type in the configuration file
        /// And create it in the client's memory through the factory
        /// It doesn't create a new instance, as that is defined at the server
        /// </summary>
        private static IDictionary _wellKnownTypes = null;

        /// <summary>A lock for thread safety</summary>
        private static object _lock = new object();

        /// <summary>Calls the remoting factory for the SPECIFIED object type and returns a reference</summary>
        /// <typeparam name="T">The type to create an object reference for</typeparam>
        /// <returns>The object reference. A RemotingException is thrown if the type is not registered</returns>
        public static T GetObject<T>()
        {
            // The lookup is built on first use, so remoting must already be configured before the
            // first GetObject call, or the cache stays empty for the life of the process.
            if (! _initialized) Initialize();

            // The key is the exact registered type, so a request for a base type or an interface
            // the entry does not name finds nothing.
            WellKnownClientTypeEntry wkcte =
              (WellKnownClientTypeEntry)_wellKnownTypes[typeof(T)];
            if (wkcte == null)
            {
                throw new RemotingException(string.Format(Resources.ERR_REMOTED_TYPE_NOT_REGISTERED, typeof(T).FullName));
            }

            // Activator.GetObject returns a proxy for the URL without contacting the server, so a
            // wrong URL only fails on the first call through the proxy.
            return (T)Activator.GetObject(wkcte.ObjectType, wkcte.ObjectUrl);
        }

        /// <summary>This initializes the remoting factory for configuration PRIOR to its use</summary>
        public static void Initialize()
        {
            // Double-checked locking; _initialized is volatile, so the dictionary it guards is
            // fully built before other threads see the flag set.
            if (!_initialized)
            {
                lock (_lock)
                {
                    if (!_initialized)
                    {
                        _wellKnownTypes = new Hashtable();

                        foreach (WellKnownClientTypeEntry wkcte in
                            RemotingConfiguration.GetRegisteredWellKnownClientTypes())
                        {
                            // An entry whose type name could not be resolved is skipped, so
                            // GetObject for it reports the type as not registered.
                            if (wkcte.ObjectType == null)
                            {
                                _log.WarnFormat("The registered wellknown client " +
                                                "type with URL = [{0}] has an " +
                                                "unknown type name set.",
                                                wkcte.ObjectUrl);
                                continue;
                            }

                            _log.DebugFormat("Caching entry for type [{0}] at " +
                                             "ObjectUrl = [{1}]",
                                             wkcte.ObjectType.FullName,
                                             wkcte.ObjectUrl);

                            // Hashtable.Add throws on a duplicate key, so registering two entries
                            // for the same type makes Initialize fail, and the flag stays false.
                            _wellKnownTypes.Add(wkcte.ObjectType, wkcte);
                        }

                        if (_wellKnownTypes.Count == 0)
                        {
                            _log.Warn("No wellknown client types found. Did you " +
                                      "call RemotingConfiguration.Configure? Are " +
                                      "they setup in the Config File?");
                        }

                        // This is set only after the loop completes, so a failure part-way leaves
                        // initialization to be retried on the next call.
                        _initialized = true;
                    }
                }
            }
        }
    }
}
