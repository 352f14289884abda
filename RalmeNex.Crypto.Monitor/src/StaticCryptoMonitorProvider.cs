/*
 * Keeps one process-wide ICryptoMonitor per context in a static concurrent dictionary. Add builds
 * a new CryptoMonitor, removes and stops any monitor already held for that context, then stores
 * the new one. GetMonitor looks one up and returns null when none exists. Keys are used exactly as
 * given, so case matters here.
 */
using System.Collections.Concurrent;
using RalmeNex.Crypto.Configuration;
using log4net;

namespace RalmeNex.Crypto.Monitor
{
    public class StaticCryptoMonitorProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(StaticCryptoProvider));

        private static ConcurrentDictionary<string, ICryptoMonitor> _monitors = new ConcurrentDictionary<string, ICryptoMonitor>();

        public static ICryptoMonitor Add(CryptoHost host, string context, RegistrationMonitorConfigurationElement config)
        { 
            // The new monitor is built before the old one is removed, and Add never calls Start on
            // it.
            ICryptoMonitor newMonitor = new CryptoMonitor(host, context, config);
            ICryptoMonitor oldMonitor = null;
            if (_monitors.TryRemove(context, out oldMonitor))
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Removing and stopping eixisting monitor for context: [{0}]", context);
                }
                // Stopping the replaced monitor keeps two monitors from running for one context.
                oldMonitor.Stop();
                oldMonitor = null;
            }
            // TryAdd can fail if another thread stored the same context between the remove and
            // this add; the new monitor is still returned even though it is not held.
            if (_monitors.TryAdd(context, newMonitor))
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Added new monitor for context: [{0}]", context);
                }
            }
            else
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Failed to add new monitor for context: [{0}]", context);
                }
            }

            return newMonitor;
        }

        public static ICryptoMonitor GetMonitor(string context)
        {
            ICryptoMonitor m = null;
            if (_monitors.TryGetValue(context, out m))
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Returning existing monitor for context: [{0}]", context);
                }
            }
            else
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Failed to get existing monitor for context: [{0}]", context);
                }
            }
            // Null when no monitor is registered for the context.
            return m;
        }
    }
}
