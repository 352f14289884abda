using System;
using System.Configuration;

namespace RalmeNex.RemoteDepositService.Configuration
{
    /// <summary>
    /// The ralmenex.RDFS section: settings of the remoted deposit file server object.
    /// </summary>
    public class RDFSConfig : ConfigurationSection
    {
        [ConfigurationProperty("remotedProxy", IsRequired = true)]
        public RemotedProxyElement RemotedProxy
        {
            get { return (RemotedProxyElement)this["remotedProxy"]; }
        }
    }

    /// <summary>
    /// Where the deposited files are kept, and how many seconds to wait before a file is transferred.
    /// </summary>
    public class RemotedProxyElement : ConfigurationElement
    {
        [ConfigurationProperty("filesPath", IsRequired = true)]
        public string FilesPath
        {
            get { return (string)this["filesPath"]; }
            set { this["filesPath"] = value; }
        }

        [ConfigurationProperty("filesInterval", DefaultValue = 1)]
        public int FilesInterval
        {
            get { return (int)this["filesInterval"]; }
            set { this["filesInterval"] = value; }
        }
    }
}
