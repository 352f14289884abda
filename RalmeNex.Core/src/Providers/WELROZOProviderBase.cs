/*
 * Common base for the configurable providers. Initialize reads the VirtualDeletes and
 * UseTransactions options from the provider's configuration entries, loads the system mode
 * settings once, runs ProviderBase.Initialize and then marks the provider initialized.
 * CheckInitialized lets subclasses refuse work before that point.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using RalmeNex.GlobalResources;


namespace RalmeNex.Providers
{
    /// <summary>
    /// Base class for the configurable providers.
    /// </summary>
    public abstract partial class WELROZOProviderBase : ProviderBase, IJSDProvider
    {
        #region Private Variables
        /// <summary>
        /// Deletes are virtual unless the VirtualDeletes option parses as false.
        /// </summary>
        private bool _virtualDeletes = true;
        private bool _initialized = false;      // initialized is set to true by Initialize
        private log4net.ILog _log = null;
        /// <summary>
        /// A subclass must set this before Initialize runs; otherwise the UseTransactions setter
        /// drops the configured option.
        /// </summary>
        protected bool _supportsTransactions = false;
        protected bool _useTransactions = false;
        protected RalmeNex.Configuration.SystemModeConfigurationElement _modeConfig = null;
        #endregion

        public WELROZOProviderBase()
        {
        }

        #region Public Methods
        public bool IsInitialized
        {
            get { return _initialized; }
        }

        public bool VirtualDeletes
        {
            get { return _virtualDeletes; }
        }
        #endregion

        #region Protected Methods
        protected log4net.ILog Log
        {
            get 
            {
                if (_log == null)
                {
                    // The logger is named after the runtime type, so each subclass logs under its
                    // own full type name.
                    _log = log4net.LogManager.GetLogger(GetType().FullName); 
                }
                return _log;
            }
        }

        // the override to initialize the data provider
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config != null)
            {
                foreach (string key in config)
                {
                    // Key names match case-sensitively. A value that does not parse as a bool
                    // leaves the current setting unchanged.
                    if (key.Equals("VirtualDeletes"))
                    {
                        bool x;
                        if (Boolean.TryParse(config.Get(key), out x))
                        {
                            _virtualDeletes = x;
                        }
                    }
                    else if (key.Equals("UseTransactions"))
                    {
                        bool x;
                        if (Boolean.TryParse(config.Get(key), out x))
                        {
                            this.UseTransactions = x;
                        }
                    }
                }

                // Loaded only when config is non-null and a subclass has not already set
                // _modeConfig.
                if (_modeConfig == null)
                {
                    _modeConfig = ProvidersCommon.GetSystemModeConfiguration(config);
                }
            }

            // Initialize the base class
            base.Initialize(name, config);
            // Set after base.Initialize, so if that call throws, the provider stays uninitialized
            // and CheckInitialized keeps failing.
            _initialized = true;
        }

        protected virtual void CheckInitialized()
        {
            if (!_initialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
        }
        #endregion
    }
}
