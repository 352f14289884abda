using System;
using System.IO;

namespace RalmeNex.Tests
{
    /// <summary>
    /// Runs a static test step in a new AppDomain whose configuration file is the given XML, so each
    /// test reads the settings it writes, as the programs read their own config files.
    /// </summary>
    public static class ConfigDomain
    {
        public static string Run(string configXml, CrossAppDomainDelegate step, string workDir = null)
        {
            string dir = workDir ?? NewTempDir();
            string config = Path.Combine(dir, "test.config");
            File.WriteAllText(config, configXml);
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config,
            };
            AppDomain domain = AppDomain.CreateDomain("test-" + Guid.NewGuid().ToString("N"), null, setup);
            try
            {
                domain.SetData("dir", dir);
                domain.DoCallBack(step);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>The folder given to the step, read inside the step's domain.</summary>
        public static string Dir { get { return (string)AppDomain.CurrentDomain.GetData("dir"); } }

        /// <summary>Hands a value back from inside the step's domain.</summary>
        public static void Return(string value) { AppDomain.CurrentDomain.SetData("result", value); }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ralmenex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string AppSettings(params string[] keyValues)
        {
            var s = new System.Text.StringBuilder("<?xml version=\"1.0\"?><configuration><appSettings>");
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                s.AppendFormat("<add key=\"{0}\" value=\"{1}\"/>", keyValues[i], System.Security.SecurityElement.Escape(keyValues[i + 1]));
            return s.Append("</appSettings></configuration>").ToString();
        }
    }
}
