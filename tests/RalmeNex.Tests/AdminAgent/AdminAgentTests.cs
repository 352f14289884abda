using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using RalmeNex.Administration.Dto;
using RalmeNex.Services;
using ServiceStack.ServiceClient.Web;
using Xunit;

namespace RalmeNex.Tests.AdminAgent
{
    /// <summary>
    /// The admin agent's Host as the program runs it: its config names a copy of the build's
    /// HostedServices folder, whose administration.config puts the web host on a loopback port;
    /// Host starts AppHostHandle in the child AppDomain and the test calls it over HTTP.
    /// </summary>
    public class AdminAgentTests
    {
        private static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "RalmeNex.AdministrationService", "bin", "Debug"));

        [Fact]
        public void InfoTellsTheFoldersAndTheManifestOfTheStartedDomain()
        {
            string services = Services("00:00:00", "");
            string result = RunHost(services, () =>
            {
                using (new Started())
                {
                    var info = Client().Get<AdministrationServiceInfoResponse>("/administrationserviceinfo").Info;
                    ConfigDomain.Return(string.Join("|", info.ServicesPath, info.ServicesBackupPath,
                        info.CurrentManifest.Contains("'name': 'RalmeNex.Transfer.dll'"), info.LastCycleTime > DateTime.Now.AddMinutes(-1)));
                }
            });
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal(string.Join("|", services, services + "-backup", true, true), result);
        }

        [Fact]
        public void InvokeProcessAnswersWithTheExitCodeAndOutput()
        {
            string services = Services("00:00:00", "");
            string result = RunHost(services, () =>
            {
                using (new Started())
                {
                    var run = Client().Post(new InvokeProcess { FileName = "/bin/sh", Arguments = "-c \"echo out; exit 3\"" });
                    // A file that is no program fails to start; the answer says so at once.
                    var watch = Stopwatch.StartNew();
                    var notRun = Client().Post(new InvokeProcess { FileName = Path.Combine(ConfigDomain.Dir, "HostedServices", "administration.config") });
                    ConfigDomain.Return(string.Join("|", run.IsSuccessful, run.ExitCode, run.StdOut.Trim(),
                        notRun.IsSuccessful, watch.Elapsed < TimeSpan.FromSeconds(30)));
                }
            });
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal("True|3|out|False|True", result);
        }

        /// <summary>016's website service serves the files of the agent's site root, its services folder.</summary>
        [Fact]
        public void WebsiteServesTheFilesOfTheServicesFolder()
        {
            string services = Services("00:00:00", "");
            string result = RunHost(services, () =>
            {
                using (new Started())
                using (var client = new WebClient())
                    ConfigDomain.Return(client.DownloadString(ConfigurationManager.AppSettings["test.baseUrl"] + "json/syncreply/Website?FilePath=ServicesManifest.txt"));
            });
            string manifest = File.ReadAllText(Path.Combine(services, "ServicesManifest.txt"));
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal(manifest, result);
        }

        /// <summary>
        /// The patches folder holds the whole new set of files; the cycle closes the port, backs the
        /// current files up, promotes the patches and opens the port again from a new domain.
        /// </summary>
        [Fact]
        public void CyclePromotesThePatchesAndKeepsThePreviousFilesInTheBackup()
        {
            string services = Services("00:00:00", "");
            foreach (string file in Directory.GetFiles(services))
                File.Copy(file, Path.Combine(services + "-patches", Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(services + "-patches", "patch.txt"), "new");

            string result = RunHost(services, () =>
            {
                using (new Started())
                {
                    DateTime started = Client().Get<AdministrationServiceInfoResponse>("/administrationserviceinfo").Info.LastCycleTime;
                    var cycle = Client().Post(new CycleAdministrationHost());
                    ConfigDomain.Return(cycle.IsSuccessful + "|" + WaitForCycle(started));
                }
            });
            string[] current = Directory.GetFiles(services).Select(Path.GetFileName).ToArray();
            string[] backup = Directory.GetFiles(services + "-backup").Select(Path.GetFileName).ToArray();
            string[] patches = Directory.GetFileSystemEntries(services + "-patches");
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal("True|closed, reopened", result);
            Assert.Contains("patch.txt", current);
            Assert.Contains("RalmeNex.Administration.dll", backup);
            Assert.DoesNotContain("patch.txt", backup);
            Assert.Empty(patches);
        }

        [Fact]
        public void PatchesThatFailToStartAreRolledBackToTheBackup()
        {
            string services = Services("00:00:00", "");
            File.WriteAllText(Path.Combine(services + "-patches", "broken.txt"), "no services here");

            string result = RunHost(services, CycleOnce);
            string[] current = Directory.GetFiles(services).Select(Path.GetFileName).ToArray();
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal("closed, reopened", result);
            Assert.Contains("RalmeNex.Administration.dll", current);
            Assert.DoesNotContain("broken.txt", current);
        }

        /// <summary>
        /// A backup that cannot be made (the earlier one cannot be kept: its time-stamped name is taken)
        /// promotes nothing; the current files start again and the patches stay for the next cycle.
        /// </summary>
        [Fact]
        public void CycleWithoutABackupRestartsTheCurrentFilesAndKeepsThePatches()
        {
            string services = Services("00:00:00", "");
            File.WriteAllText(Path.Combine(services + "-patches", "patch.txt"), "new");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(services + "-backup").FullName, "old.txt"), "old");
            DateTime now = DateTime.Now;
            for (int i = -1; i < 120; i++)
                Directory.CreateDirectory(services + "-backup-" + now.AddSeconds(i).ToString("yyyyMMddHHmmss")).CreateSubdirectory("taken");

            string result = RunHost(services, CycleOnce);
            string[] current = Directory.GetFiles(services).Select(Path.GetFileName).ToArray();
            string[] patches = Directory.GetFiles(services + "-patches").Select(Path.GetFileName).ToArray();
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal("closed, reopened", result);
            Assert.Contains("RalmeNex.Administration.dll", current);
            Assert.DoesNotContain("patch.txt", current);
            Assert.Equal(new[] { "patch.txt" }, patches);
        }

        /// <summary>Stop closes the port; a later Start opens it again from a new domain.</summary>
        [Fact]
        public void StopClosesThePortAndStartOpensItAgain()
        {
            string services = Services("00:00:00", "");
            string result = RunHost(services, () =>
            {
                var host = new Host();
                host.Start(null);
                AppDomain first = Domain(host);
                host.Stop(null);
                string stopped = Answers();
                host.Start(null);
                ConfigDomain.Return(stopped + "|" + Answers());
                AppDomain second = Domain(host);
                host.Stop(null);
                AppDomain.Unload(first);
                AppDomain.Unload(second);
            });
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Equal("closed|open", result);
        }

        [Fact]
        public void HeartbeatReachesTheMaster()
        {
            string services = Services("00:01:00", string.Format("http://127.0.0.1:{0}/", Web.WebHostFixture.FreePort()));
            string baseUrl = BaseUrl(services);

            string body = RunHost(services, () => ConfigDomain.Return(ReceiveHeartbeat(20000)));
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Contains("\"Restarted\":true", body);
            Assert.Contains("\"LocalId\":\"" + Environment.MachineName + "\"", body);
            Assert.Contains("\"NetworkAddress\":\"" + baseUrl + "\"", body);
        }

        /// <summary>The first heartbeat would go 10 s after the start.</summary>
        [Fact]
        public void HeartbeatFrequencyZeroSendsNone()
        {
            string services = Services("00:00:00", string.Format("http://127.0.0.1:{0}/", Web.WebHostFixture.FreePort()));

            string body = RunHost(services, () => ConfigDomain.Return(ReceiveHeartbeat(12000)));
            Directory.Delete(Path.GetDirectoryName(services), true);

            Assert.Null(body);
        }

        /// <summary>
        /// "-p" run from the exe's folder: the hosted services path, local port, master host and
        /// port and heartbeat frequency it asks for go into the exe's config and administration.config.
        /// </summary>
        [Fact]
        public void ConfigureWritesTheServicesFolderAndTheAgentSettings()
        {
            string services = Services("00:00:30", "");
            string exe = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(services), "Service")).FullName;
            File.Copy(Path.Combine(Build, "Service", "RalmeNex.AdministrationService.exe"), Path.Combine(exe, "RalmeNex.AdministrationService.exe"));
            File.Copy(Path.Combine(Build, "..", "..", "App.config"), Path.Combine(exe, "RalmeNex.AdministrationService.exe.config"));

            string output;
            using (Process configure = Processes.Start(exe, "mono RalmeNex.AdministrationService.exe -p", Path.Combine(Build, "Service")))
                output = Processes.Finish(configure, "\n9345\nmaster.example\n9346\n00:02:00\n");

            Assert.Contains("Configurations updated", output);
            var config = new XmlDocument();
            config.Load(Path.Combine(exe, "RalmeNex.AdministrationService.exe.config"));
            Assert.Equal(services, config.SelectSingleNode("/configuration/appSettings/add[@key='jaguar.admin.servicesdir']/@value").Value);
            config.Load(Path.Combine(services, "administration.config"));
            XmlNode section = config.SelectSingleNode("/configuration/jaguar.administration");
            Assert.Equal("http://+:9345/", section.Attributes["baseUrl"].Value);
            Assert.Equal("http://master.example:9346/", section.Attributes["masterUrl"].Value);
            Assert.Equal("Administration Agent Services", section.Attributes["name"].Value);
            Assert.Equal("00:02:00", section.Attributes["heartbeatFrequency"].Value);
            Directory.Delete(Path.GetDirectoryName(services), true);
        }

        /// <summary>
        /// A copy of the build's HostedServices folder (with its sibling patches folder) with the shipped
        /// administration.config on a free loopback port and the given heartbeat.
        /// </summary>
        private static string Services(string heartbeatFrequency, string masterUrl)
        {
            string services = Path.Combine(ConfigDomain.NewTempDir(), "HostedServices");
            Directory.CreateDirectory(services + "-patches");
            Directory.CreateDirectory(services);
            foreach (string file in Directory.GetFiles(Path.Combine(Build, "HostedServices")))
                File.Copy(file, Path.Combine(services, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(services, "administration.config"), File.ReadAllText(Path.Combine(Build, "..", "..", "administration.config"))
                .Replace("http://127.0.0.1:8082/", string.Format("http://127.0.0.1:{0}/", Web.WebHostFixture.FreePort()))
                .Replace("http://127.0.0.1:8080/", masterUrl)
                .Replace("00:00:30", heartbeatFrequency));
            return services;
        }

        private static string Setting(string services, string name)
        {
            var config = new XmlDocument();
            config.Load(Path.Combine(services, "administration.config"));
            return config.SelectSingleNode("/configuration/jaguar.administration/@" + name).Value;
        }

        private static string BaseUrl(string services)
        {
            return Setting(services, "baseUrl");
        }

        /// <summary>Runs the step in a domain whose config names the services folder, as the exe's does.</summary>
        private static string RunHost(string services, CrossAppDomainDelegate step)
        {
            return ConfigDomain.Run(ConfigDomain.AppSettings(Host.HostedServicesPathSettingName, services,
                "test.baseUrl", BaseUrl(services), "test.masterUrl", Setting(services, "masterUrl")), step, Path.GetDirectoryName(services));
        }

        /// <summary>
        /// Host started as Program.StartHost starts it. Host.Stop leaves the child domain to the end of
        /// the process (a service process ends when it stops), so Dispose also unloads it.
        /// </summary>
        private sealed class Started : IDisposable
        {
            private readonly Host _host = new Host();

            public Started()
            {
                _host.Start(null);
            }

            public void Dispose()
            {
                var domain = (AppDomain)typeof(Host).GetField("_domain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_host);
                _host.Stop(null);
                if (domain != null)
                    AppDomain.Unload(domain);
            }
        }

        private static AppDomain Domain(Host host)
        {
            return (AppDomain)typeof(Host).GetField("_domain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
        }

        private static JsonServiceClient Client()
        {
            return new JsonServiceClient(ConfigurationManager.AppSettings["test.baseUrl"]);
        }

        /// <summary>"open" when the info answers, else "closed".</summary>
        private static string Answers()
        {
            try
            {
                Client().Get<AdministrationServiceInfoResponse>("/administrationserviceinfo");
                return "open";
            }
            catch (WebException)
            {
                return "closed";
            }
        }

        /// <summary>Asks the started host for one cycle and returns what <see cref="WaitForCycle"/> saw.</summary>
        private static void CycleOnce()
        {
            using (new Started())
            {
                DateTime started = Client().Get<AdministrationServiceInfoResponse>("/administrationserviceinfo").Info.LastCycleTime;
                Client().Post(new CycleAdministrationHost());
                ConfigDomain.Return(WaitForCycle(started));
            }
        }

        /// <summary>Polls the info until a new domain answers, noting whether the port closed meanwhile.</summary>
        private static string WaitForCycle(DateTime started)
        {
            bool closed = false;
            for (int i = 0; i < 600; i++)
            {
                try
                {
                    if (Client().Get<AdministrationServiceInfoResponse>("/administrationserviceinfo").Info.LastCycleTime > started)
                        return (closed ? "closed" : "open") + ", reopened";
                }
                catch (WebException)
                {
                    closed = true;
                }
                Thread.Sleep(50);
            }
            return "no new domain";
        }

        /// <summary>
        /// Listens on the master URL while Host runs; the body of the first request that comes within
        /// the time, else null.
        /// </summary>
        private static string ReceiveHeartbeat(int timeoutMs)
        {
            var master = new HttpListener();
            master.Prefixes.Add(ConfigurationManager.AppSettings["test.masterUrl"]);
            master.Start();
            try
            {
                using (new Started())
                {
                    IAsyncResult pending = master.BeginGetContext(null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(timeoutMs))
                        return null;
                    HttpListenerContext context = master.EndGetContext(pending);
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("{}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                    return body;
                }
            }
            finally
            {
                master.Close();
            }
        }
    }
}
