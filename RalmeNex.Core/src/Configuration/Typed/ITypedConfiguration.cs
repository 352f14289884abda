using System.Configuration;

namespace RalmeNex.Configuration.Typed
{
    /// <summary>
    /// A typed settings object that both reads from and writes back to a stored RalmeNex configuration.
    /// </summary>
    public interface ITypedConfiguration
    {
        void LoadConfiguration(RalmeNex.Configuration.Configuration config);
        void UpdateConfiguration(RalmeNex.Configuration.Configuration config);
    }
}
