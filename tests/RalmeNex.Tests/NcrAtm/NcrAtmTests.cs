using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RalmeNex.Administration.NcrAtm.Dto;
using RalmeNex.Web.Services.Common;
using ServiceStack.ServiceClient.Web;
using Xunit;

namespace RalmeNex.Tests.NcrAtm
{
    public class NcrAtmTests
    {
        /// <summary>
        /// NcrService on a loopback host reads the NCR product versions that the test wrote into
        /// Mono's registry, kept for this test in a folder of its own (MONO_REGISTRY_PATH, read by
        /// the new domain's first registry call).
        /// </summary>
        [Fact]
        public void SoftwareVersionInfoReadsTheNcrProductKeys()
        {
            string dir = ConfigDomain.NewTempDir();
            string previous = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // Set before Run because the new domain's first registry call reads it. The variable
            // is process-wide, so the finally block must restore it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            try
            {
                string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
                {
                    using (RegistryKey products = Registry.LocalMachine.CreateSubKey(@"Software\NCR Americas PS\Products"))
                    {
                        foreach (string product in new[] { "Common-CD1-PX-MUP", "StandardBase-CUP-StandardInterface-Base", "StandardBase-CD2-MUP" })
                        using (RegistryKey key = products.CreateSubKey(product))
                        {
                            // Each Version is the product name's length, so every response field
                            // shows which key it came from. "Common-CD1-PX-MUP" gives 17 and
                            // "StandardBase-CUP-StandardInterface-Base" gives 39.
                            key.SetValue("Version", product.Length.ToString());
                            key.SetValue("Build", "b1");
                            key.SetValue("InstallDate", "2024-01-02");
                            key.SetValue("InstallTime", "10:00");
                        }
                        // This key gets only a Version. The expected string shows the response
                        // reports "?" for its missing Build.
                        using (RegistryKey key = products.CreateSubKey("Aptra-Advance-NDC"))
                            key.SetValue("Version", "3.1");
                    }
                    // Audits go under the domain's own folder, which is deleted afterwards.
                    RalmeNex.Rpc.AuditableRequest.AuditPath = Path.Combine(ConfigDomain.Dir, "audits");
                    string url = string.Format("http://127.0.0.1:{0}/", Web.WebHostFixture.FreePort());
                    // The host is named "ncr", the same Context the request posts.
                    var host = DynamicLongRunningAppHostHttpListener.Create("ncr", false, new[] { typeof(NcrService).Assembly });
                    host.Start(url);
                    try
                    {
                        var response = new JsonServiceClient(url).Post(new SoftwareVersionInfo { Context = "ncr" });
                        // Mono's registry gives subkey names in lower case.
                        var ndc = response.ProductInfos.First(p => p.Key.Equals("Aptra-Advance-NDC", StringComparison.OrdinalIgnoreCase)).Value;
                        ConfigDomain.Return(string.Join("|", response.IsSuccessful, response.CD1MUP.Version, response.CUP.Version,
                            response.CD2MUP.Build, response.CD2MUP.InstallDate, response.CD2MUP.InstallTime,
                            string.Join(",", response.ProductInfos.Keys.Select(k => k.ToLowerInvariant()).OrderBy(k => k)), ndc.Version, ndc.Build));
                    }
                    finally
                    {
                        // Stopped in finally so a failed call does not leave the listener holding
                        // the port.
                        host.Stop();
                    }
                }, dir);

                Assert.Equal("True|17|39|b1|2024-01-02|10:00|" +
                    "aptra-advance-ndc,common-cd1-px-mup,standardbase-cd2-mup,standardbase-cup-standardinterface-base|3.1|?", result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", previous);
                // Removes the private registry together with the rest of the folder.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The reboot answers with what the NCR reboot script (an existing one is kept) wrote.
        /// </summary>
        [Fact]
        public void RebootAnswersWithTheScriptsOutput()
        {
            string dir = ConfigDomain.NewTempDir();
            string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
            {
                string services = Directory.CreateDirectory(Path.Combine(ConfigDomain.Dir, "HostedServices")).FullName;
                // The file is a sh script despite its .bat name. It writes one line to stdout and
                // one to stderr, so the two streams can be told apart.
                File.WriteAllText(Path.Combine(services, "ncrreboot.bat"), "#!/bin/sh\necho rebooting\necho slow 1>&2\n");
                // Waits for chmod so the script is executable before the service starts and before
                // it runs the script.
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(services, "ncrreboot.bat")).WaitForExit();
                RalmeNex.Administration.AppHostHandle.SetServicesPaths(services);
                RalmeNex.Rpc.AuditableRequest.AuditPath = Path.Combine(ConfigDomain.Dir, "audits");
                string url = string.Format("http://127.0.0.1:{0}/", Web.WebHostFixture.FreePort());
                var host = DynamicLongRunningAppHostHttpListener.Create("ncr", false, new[] { typeof(NcrService).Assembly });
                host.Start(url);
                try
                {
                    var response = new JsonServiceClient(url).Post(new RebootAtm { Context = "ncr" });
                    ConfigDomain.Return(string.Join("|", response.IsSuccessful, response.StdOut, response.StdErr));
                }
                finally
                {
                    host.Stop();
                }
            }, dir);
            Directory.Delete(dir, true);

            // StdOut and StdErr come back separately, with their newlines kept.
            Assert.Equal("True|rebooting\n|slow\n", result);
        }
    }
}
