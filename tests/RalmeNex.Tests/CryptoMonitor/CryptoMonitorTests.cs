using System;
using System.IO;
using System.Threading;
using RalmeNex.Crypto;
using RalmeNex.Crypto.Configuration;
using RalmeNex.Crypto.Monitor;
using RalmeNex.Crypto.Registrators;
using Xunit;

namespace RalmeNex.Tests.CryptoMonitor
{
    public class CryptoMonitorTests
    {
        /// <summary>
        /// The 100 ms check interval keeps the waits short. The 10-minute notification interval is
        /// far longer than any test.
        /// </summary>
        private static RegistrationMonitorConfigurationElement config(string dir)
        {
            return new RegistrationMonitorConfigurationElement
            {
                Enabled = true,
                StateCheckInterval = TimeSpan.FromMilliseconds(100),
                NotificationInterval = TimeSpan.FromMinutes(10),
                ExpectedRegistrationsFile = Path.Combine(dir, "expected.json"),
                ActiveRegistrationsFile = Path.Combine(dir, "active.json"),
            };
        }

        /// <summary>
        /// This polls up to 100 times at 100 ms, about 10 seconds. IOException is ignored while the
        /// monitor is writing. The last content is returned even without a match, so the assert
        /// shows what was there.
        /// </summary>
        private static string waitFor(string file, string text)
        {
            string content = string.Empty;
            for (int i = 0; i < 100 && !content.Contains(text); i++)
            {
                Thread.Sleep(100);
                try { content = File.ReadAllText(file); } catch (IOException) { }
            }
            return content;
        }

        /// <summary>
        /// The monitor that 015's listener adds for a context loads the expected registrations,
        /// and its state check writes a notification for the active one that never registered,
        /// none for the one to ignore.
        /// </summary>
        [Fact]
        public void MonitorReportsAnExpectedRegistrationThatNeverRegistered()
        {
            string dir = ConfigDomain.NewTempDir();
            // atm-1 is expected as Active and atm-2 as Ignore. Only atm-1 should be reported.
            File.WriteAllText(Path.Combine(dir, "expected.json"),
                "[{\"Context\":\"atm-1\",\"RegistraionState\":\"Active\"},{\"Context\":\"atm-2\",\"RegistraionState\":\"Ignore\"}]");
            // The monitor is registered in the static provider under "missing-test". Each test
            // uses its own name so that no two share a monitor.
            var monitor = (RalmeNex.Crypto.Monitor.CryptoMonitor)StaticCryptoMonitorProvider.Add(
                new CryptoHost(new AlwaysTrueRegistrator()), "missing-test", config(dir));
            try
            {
                string active = waitFor(Path.Combine(dir, "active.json"), "Endpoint [atm-1]");

                // No peer ever registered, so there is no address to give.
                Assert.Contains("Endpoint [atm-1] with IP [UNKNOWN] last heard from", active);
                Assert.DoesNotContain("Endpoint [atm-2]", active);
                Assert.Same(monitor, StaticCryptoMonitorProvider.GetMonitor("missing-test"));
            }
            finally
            {
                monitor.Stop();
                monitor.Dispose();
                // The monitor is stopped before the folder it writes into is deleted.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A peer that registered is saved with its address; a monitor that starts again on the
        /// same files takes it back as it was, so the peer is neither doubled nor reported silent.
        /// </summary>
        [Fact]
        public void RestartedMonitorKeepsTheSavedRegistration()
        {
            string dir = ConfigDomain.NewTempDir();
            File.WriteAllText(Path.Combine(dir, "expected.json"), "[{\"Context\":\"atm-1\",\"RegistraionState\":\"Active\"}]");
            var host = new CryptoHost(new AlwaysTrueRegistrator());
            var first = (RalmeNex.Crypto.Monitor.CryptoMonitor)StaticCryptoMonitorProvider.Add(host, "restart-test", config(dir));
            RalmeNex.Crypto.Monitor.CryptoMonitor second = null;
            try
            {
                // Any RSA public key serves here. Only the context and address are checked
                // afterwards.
                using (var key = System.Security.Cryptography.RSA.Create())
                    host.Register(new RegistrationRequest { RegistrationContext = "atm-1", PublicKeyXML = key.ToXmlString(false), RemoteIp = "127.0.0.5",
                        RegistrationFrequency = TimeSpan.FromMinutes(1) });
                string saved = waitFor(Path.Combine(dir, "active.json"), "127.0.0.5");

                // A new host, but the same context name and the same files, so this monitor starts
                // from the saved active.json.
                second = (RalmeNex.Crypto.Monitor.CryptoMonitor)StaticCryptoMonitorProvider.Add(new CryptoHost(new AlwaysTrueRegistrator()), "restart-test", config(dir));
                // This gives the second monitor about ten state checks at 100 ms.
                Thread.Sleep(1000);
                second.Persist(Path.Combine(dir, "again.json"));
                string again = File.ReadAllText(Path.Combine(dir, "again.json"));

                // Exactly one entry means the saved peer was loaded once and not doubled.
                Assert.Single(Newtonsoft.Json.JsonConvert.DeserializeObject<object[]>(again));
                Assert.Contains("\"IPAddress\": \"127.0.0.5\"", again);
                // Its state checks found nothing to report, so nothing was saved again.
                Assert.Equal(saved, File.ReadAllText(Path.Combine(dir, "active.json")));
            }
            finally
            {
                first.Dispose();
                if (second != null) { second.Stop(); second.Dispose(); }
                Directory.Delete(dir, true);
            }
        }
    }
}
