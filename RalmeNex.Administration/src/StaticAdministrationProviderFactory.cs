/*
 * Builds the administration data provider for the configured system mode, and a file-system
 * key-set provider. The parameterless overload passes null, which falls back to default provider
 * settings plus an optional ItemAccumulationTrigger value. The mode read from that configuration
 * picks the provider class, which is then initialized with a name built from the mode and the same
 * configuration.
 */
using RalmeNex.Providers;

namespace RalmeNex.Administration
{
    public class StaticAdministrationProviderFactory
    {
        public IAdministrationDataProvider GetAdministrationProvider()
        {
            return GetAdministrationProvider(null);
        }

        public IAdministrationDataProvider GetAdministrationProvider(System.Collections.Specialized.NameValueCollection config)
        {
            IAdministrationDataProvider provider = null;

            // A null collection and an empty one both take the default path.
            if (config == null || config.Count == 0)
            {
                // No configuration data was provided, so just build our default config options
                config = Utilities.DefaultProviderConfig;

                // The key is added only when the setting has a value; for example, 500 is stored
                // as the string "500".
                var accumulationTrigger = Utilities.GetConfigurationSettingUInt32("ItemAccumulationTrigger");
                if (accumulationTrigger != null)
                    config.Add("ItemAccumulationTrigger", accumulationTrigger.Value.ToString());
            }

            var systemConfig = ProvidersCommon.GetSystemModeConfiguration(config);
            switch (systemConfig.ModeType)
            {
                case SystemConfigurationMode.Firebird:
                    provider = new Administration.Providers.FirebirdAdministrationProvider();
                    break;

                default:
                    // Every mode other than Firebird throws here, so Initialize below never runs
                    // on a null provider.
                    throw new System.NotSupportedException("Only the Firebird provider is supported at this time.");
            }

            // For example, a mode named Main gives the name "Administration Provider (Main)".
            provider.Initialize(string.Format("Administration Provider ({0})", systemConfig.Name), config);

            return provider;
        }

        public Crypto.IKeySetProvider GetKeySetProvider()
        {
            return new RalmeNex.Crypto.FileSystemKeySetProvider();
        }
    }
}
