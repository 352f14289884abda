/*
 * Process-wide registry for the crypto layer: a single KeySet created when the class is first
 * used, plus thread-safe maps from a context string to a registration provider and to a
 * CryptoHost. Providers are built from the configured registrator name through
 * StaticCryptoProvider. Lookups in either map try the exact context first and then the "*" entry,
 * which serves as the default. Adding keeps whichever value was stored first for a context.
 */
namespace RalmeNex.Crypto {
    using System;
    using System.Collections.Concurrent;
    using RalmeNex.Crypto.Configuration;
    using log4net;
    
    
    public class ServiceLocator {
        
        private static object _providerLock = new object();
        
        private static ILog _log = LogManager.GetLogger(typeof(ServiceLocator));
        
        /// <summary>
        /// RequestProtector uses this key set to sign, verify, perform the asymmetric steps and
        /// find peer keys, so every caller in the process shares one key set.
        /// </summary>
        private static KeySet _keySet = KeySet.Initiate();
        
        private static IRegistrationProvider _registrationProvider = null;
        
        private static ConcurrentDictionary<string, IRegistrationProvider> _registrationProviders = new ConcurrentDictionary<string, IRegistrationProvider>();
        
        private static ConcurrentDictionary<string, CryptoHost> _cryptoHosts = new ConcurrentDictionary<string, CryptoHost>();
        
        public static bool AddRegistrationProvider(string context, CryptoConfigurationElement config) {
            if ((config == null)) {
                throw new ArgumentNullException("config");
            }
            // A null or empty Registrator name is rejected before any construction is attempted.
            if (Utilities.IsNullOrEmpty(config.Registrator)) {
                throw new ArgumentNullException("config.Registrator");
            }
            IRegistrationProvider provider = StaticCryptoProvider.GetRegistrationProvider(config.Registrator);
            if ((provider != null)) {
                // GetOrAdd keeps an existing provider for the context and discards the one just
                // built, and the method still returns true; a null context makes the dictionary
                // throw.
                provider = _registrationProviders.GetOrAdd(context, provider);
                return (provider != null);
            }
            else {
                if (_log.IsErrorEnabled) {
                    _log.ErrorFormat("Could create supplied registrator [{0}]", config.Registrator);
                }
                return false;
            }
        }
        
        /// <summary>
        /// Returns the provider for the exact context, otherwise the one stored under "*",
        /// otherwise null after logging both misses at error level.
        /// </summary>
        public static IRegistrationProvider GetRegistrationProvider(string context) {
            IRegistrationProvider provider = null;
            if ((_registrationProviders.TryGetValue(context, out provider) == false)) {
                if (_log.IsErrorEnabled) {
                    _log.ErrorFormat("Could not get registrator using supplied context [{0}], looking for default registrator...", context);
                }
                if ((_registrationProviders.TryGetValue("*", out provider) == false)) {
                    if (_log.IsErrorEnabled) {
                        _log.Error("Could not get registrator using default context [*]");
                    }
                }
            }
            return provider;
        }
        
        public static bool AddCryptoHost(string context, CryptoHost host) {
            if ((host == null)) {
                throw new ArgumentNullException("host");
            }
            if (Utilities.IsNullOrEmpty(context)) {
                throw new ArgumentNullException("context");
            }
            // The first host added for a context stays; a later host for the same context is
            // ignored, and the result is still true.
            CryptoHost curHost = _cryptoHosts.GetOrAdd(context, host);
            return (curHost != null);
        }
        
        /// <summary>
        /// Uses the same fallback as GetRegistrationProvider, but a miss on the exact context is
        /// logged only at debug level, and only a miss on both keys is logged at error level.
        /// </summary>
        public static CryptoHost GetCryptoHost(string context) {
            CryptoHost cryptoHost = null;
            if ((_cryptoHosts.TryGetValue(context, out cryptoHost) == false)) {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("Could not get cryptohost using supplied context [{0}], looking for default cryptohost...", context);
                }
                if ((_cryptoHosts.TryGetValue("*", out cryptoHost) == false)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Could not get cryptohost using supplied context [{0}] or looking the default cryptohost[*]", context);
                    }
                }
            }
            return cryptoHost;
        }

        public static KeySet KeySet {
            get {
                return _keySet;
            }
        }
    }
}
