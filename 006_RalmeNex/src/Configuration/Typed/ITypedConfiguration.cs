using System.Configuration;

namespace RalmeNex.Configuration.Typed
{
    /// <summary>
    /// A typed settings object that both reads from and writes back to a .NET configuration file.
    /// </summary>
    public interface ITypedConfiguration
    {
        void LoadConfiguration(System.Configuration.Configuration config);
        void UpdateConfiguration(System.Configuration.Configuration config);
    }
}
