using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using System.Xml;
using RalmeNex.RemoteDepositService;
using Xunit;

namespace RalmeNex.Tests.RemoteDeposit
{
    /// <summary>
    /// Runs RemoteDepositFileServer.exe under Mono from a folder of its own, with the config the test
    /// writes; its assemblies are found through MONO_PATH.
    /// </summary>
    public class RemoteDepositTests
    {
        /// <summary>
        /// Four levels up from the test output folder lies the RemoteDepositFileServer project's
        /// Debug build.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "RemoteDepositFileServer", "bin", "Debug"));

        [Fact]
        public void AllowedClientObtainsTheObject()
        {
            int port = Web.WebHostFixture.FreePort();
            // The allow-list holds the loopback address the client connects from.
            string dir = ProgramDir(ShippedConfig(port, "127.0.0.1"));

            RunConsole(dir, port, url =>
            {
                // GetObject only builds a proxy. The server is first reached by the call on the
                // next line.
                var rdfs = (IRDFS)Activator.GetObject(typeof(IRDFS), url);
                Assert.Equal(typeof(RDFS).FullName, rdfs.ToString());
            });
        }

        [Fact]
        public void ClientWhoseAddressIsNotAllowedIsRefused()
        {
            int port = Web.WebHostFixture.FreePort();
            string dir = ProgramDir(ShippedConfig(port, "127.0.0.2"));

            RunConsole(dir, port, url =>
            {
                var rdfs = (IRDFS)Activator.GetObject(typeof(IRDFS), url);
                Assert.Throws<RemotingException>(() => rdfs.ToString());
            });

            // The server logs the refused address, read after the program has stopped.
            Assert.Contains("ip [127.0.0.1] is not authorized.", File.ReadAllText(Path.Combine(dir, "RemoteDepositFileServer.log")));
        }

        [Fact]
        public void InstallPromptWritesTheSettingsFromDefaultConfigs()
        {
            string dir = ProgramDir(null);
            // The install prompt takes its defaults from defaultconfigs.zip in the program's
            // folder.
            File.Copy(Path.Combine(Bin, "defaultconfigs.zip"), Path.Combine(dir, "defaultconfigs.zip"));
            string files = Directory.CreateDirectory(Path.Combine(dir, "files")).FullName;

            string output;
            using (Process rdfs = Processes.Start(dir, "mono RemoteDepositFileServer.exe -i -p", Bin))
                output = Processes.Finish(rdfs, "127.0.0.1\n9345\n" + Path.Combine(dir, "missing") + "\n" + files + "\n5\n");

            // The settings are saved even though the service install itself fails.
            Assert.Contains("Invalid path!", output);
            Assert.Contains("An unexpected error occurred while installing service.", output);
            var config = new XmlDocument();
            config.Load(Path.Combine(dir, "RemoteDepositFileServer.exe.config"));
            XmlNode proxy = config.SelectSingleNode("/configuration/ralmenex.RDFS/remotedProxy");
            Assert.Equal(files, proxy.Attributes["filesPath"].Value);
            Assert.Equal("5", proxy.Attributes["filesInterval"].Value);
            XmlNode channel = config.SelectSingleNode("/configuration/system.runtime.remoting/application/channels/channel");
            Assert.Equal("9345", channel.Attributes["port"].Value);
            Assert.Equal("127.0.0.1", channel.SelectSingleNode("serverProviders/provider/customData").Attributes["AllowedIPAddresses"].Value);
        }

        /// <summary>
        /// Starts "-c" in a terminal, calls the client once it listens, then presses a key and waits for the
        /// program to stop.
        /// </summary>
        private static void RunConsole(string dir, int port, Action<string> client)
        {
            string url = string.Format("tcp://127.0.0.1:{0}/RDFS", port);
            var output = new StringBuilder();
            using (Process rdfs = Processes.StartConsole(dir, "RemoteDepositFileServer.exe", Bin))
            {
                try
                {
                    // The handler runs on another thread, so every access to output takes its
                    // lock.
                    rdfs.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    rdfs.BeginOutputReadLine();
                    // Polls up to 300 × 100 ms = 30 s for the listening line.
                    for (int i = 0; i < 300 && !Read(output).Contains("Listening on: [" + url + "]"); i++)
                        Thread.Sleep(100);
                    Assert.Contains("Listening on: [" + url + "]", Read(output));

                    client(url);

                    // Any key stops the console program, and "q" is that key.
                    rdfs.StandardInput.Write("q");
                    rdfs.StandardInput.Flush();
                    Assert.True(rdfs.WaitForExit(30000));
                    Assert.Contains("Stopping RemoteDepositFileServer.", Read(output));
                }
                finally
                {
                    // Killed in finally so a failed assertion does not leave the program running
                    // on the port.
                    if (!rdfs.HasExited)
                        rdfs.Kill();
                }
            }
        }

        private static string Read(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        private static string ProgramDir(string config)
        {
            string dir = ConfigDomain.NewTempDir();
            File.Copy(Path.Combine(Bin, "RemoteDepositFileServer.exe"), Path.Combine(dir, "RemoteDepositFileServer.exe"));
            // With a null config no config file is written, and the install prompt creates one.
            if (config != null)
                File.WriteAllText(Path.Combine(dir, "RemoteDepositFileServer.exe.config"), config);
            return dir;
        }

        /// <summary>The shipped config on the given port and allow-list, logging at debug level.</summary>
        private static string ShippedConfig(int port, string allowed)
        {
            // Each Replace needs the exact text in App.config. If that text changes, the
            // replacement silently does nothing.
            return File.ReadAllText(Path.Combine(Bin, "..", "..", "App.config"))
                .Replace("port=\"8001\"", "port=\"" + port + "\"")
                .Replace("AllowedIPAddresses=\"127.0.0.1\"", "AllowedIPAddresses=\"" + allowed + "\"")
                .Replace("<level value=\"INFO\" />", "<level value=\"DEBUG\" />");
        }
    }
}
