/*
 * Provider contract that is initialized with a name and a NameValueCollection. It then reports its
 * mode configuration, whether virtual deletes are on, and whether transactions are supported, with
 * a settable UseTransactions switch.
 */
namespace RalmeNex.Providers
{
    public interface IJSDProvider
    {
        bool IsInitialized
        {
            get;
        }

        bool VirtualDeletes
        {
            get;
        }

        void Initialize(string name, System.Collections.Specialized.NameValueCollection config);
        RalmeNex.Configuration.SystemModeConfigurationElement ModeConfig
        {
            get;
        }

        bool SupportsTransactions
        {
            get;
        }

        bool UseTransactions
        {
            get;
            set;
        }
    }
}
