/*
 * A configuration section that updates itself from another section of type T.
 */
using System.Configuration;

namespace RalmeNex.ConfigMgmt
{
    public interface IUpdateableConfigSection<T> where T : ConfigurationSection
    {
        void UpdateFrom(T other);
    }
}
