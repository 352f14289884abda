/*
 * Transaction flags for the provider base. UseTransactions reads true only when the provider
 * supports transactions and the flag is set, and setting it is ignored while support is off.
 */
using NetSqlAzMan;
using RalmeNex.Configuration;

namespace RalmeNex.Providers
{
    partial class WELROZOProviderBase 
    {
        protected abstract SystemConfigurationMode SupportedModeType { get; }

        public RalmeNex.Configuration.SystemModeConfigurationElement ModeConfig
        {
            get { return _modeConfig; }
        }

        public bool SupportsTransactions
        {
            get { return _supportsTransactions; }
        }

        public bool UseTransactions
        {
            get { return _supportsTransactions? _useTransactions:_supportsTransactions; }
            set { OnUseTransactions(value); }
        }

        /// <summary>
        /// Override point for the setter; the base keeps a requested value only when support is on.
        /// </summary>
        protected virtual void OnUseTransactions(bool value)
        {
            if (_supportsTransactions)
            {
                _useTransactions = value;
            }
        }
    }
}
