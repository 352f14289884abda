/*
 * Locates the crypto configuration section and wraps its single nested crypto element.
 * GetSection() reads an appSettings entry to learn which section name to load, falling back to a
 * built-in default name. It then delegates to GetSection(name), which never returns null. The
 * nested element travels with the section through binary serialization, using that element's own
 * ISerializable members.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using log4net;

namespace RalmeNex.Crypto.Configuration
{
    [Serializable]
    public class CryptoConfigurationSection : ConfigurationSection, ISerializable
    {
        private static ILog _log = LogManager.GetLogger(typeof(CryptoConfigurationSection));
        private const string CryptopConfigAttr = "crypto";
        public static readonly string DefaultConfigSectionName =
            "ralmenex.crypto";
        public static readonly string ConfigSectionSettingName =
            "ralmenex.crypto.section";
        private static ConfigurationPropertyCollection _props;
        private static ConfigurationProperty _cryptoConfig;

        static CryptoConfigurationSection()
        {
            _props = new ConfigurationPropertyCollection();
            // The only child property. Its declared type makes the configuration system build a
            // CryptoConfigurationElement from the nested crypto XML element.
            _cryptoConfig = new ConfigurationProperty(CryptopConfigAttr, typeof(CryptoConfigurationElement), null, ConfigurationPropertyOptions.None);
            _props.Add(_cryptoConfig);
        }

        public CryptoConfigurationSection()
        {
        }

        protected CryptoConfigurationSection(SerializationInfo info, StreamingContext context)
        {
            // GetValue deserializes the nested element through its protected serialization
            // constructor, because CryptoConfigurationElement implements ISerializable.
            this.CryptoConfig = (CryptoConfigurationElement)info.GetValue(CryptopConfigAttr, typeof(CryptoConfigurationElement));
        }

        /// <summary>
        /// Gets an instance of CryptoConfigurationSection, based on configuration name set into AppSetting Named ConfigSectionSettingName.
        /// </summary>
        /// <returns>CryptoConfigurationSection</returns>
        public static CryptoConfigurationSection GetSection()
        {
            string configName = ConfigurationManager.AppSettings[ConfigSectionSettingName];
            // An absent setting and an empty one both select the default name, so the appSetting
            // is only needed to redirect to another section.
            if (string.IsNullOrEmpty(configName))
                configName = DefaultConfigSectionName;

            return GetSection(configName);
        }

        /// <summary>
        /// Gets an instance of CryptoConfigurationSection for the specified config name.
        /// </summary>
        /// <param name="name">Specified Name</param>
        /// <returns>CryptoConfigurationSection</returns>
        public static CryptoConfigurationSection GetSection(String name)
        {
            CryptoConfigurationSection monServiceSection = ConfigurationManager.GetSection(name) as CryptoConfigurationSection;
            // The as cast yields null both when no section has this name and when the section is
            // declared with a different handler type. Either way, callers get a new, unconfigured
            // section.
            if (monServiceSection == null)
            {
                monServiceSection = new CryptoConfigurationSection();
            }

            return monServiceSection;
        }

        [ConfigurationProperty(CryptopConfigAttr, IsRequired = true)]
        public CryptoConfigurationElement CryptoConfig
        {
            get { return (CryptoConfigurationElement)this[_cryptoConfig]; }
            set { this[_cryptoConfig] = value; }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(CryptopConfigAttr, CryptoConfig);
        }
    }
}
