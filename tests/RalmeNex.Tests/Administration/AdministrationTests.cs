using System;
using System.IO;
using System.Linq;
using RalmeNex.Administration;
using RalmeNex.Administration.Dto;
using RalmeNex.Web.Services.Common;
using ServiceStack.ServiceClient.Web;
using Xunit;

namespace RalmeNex.Tests.Administration
{
    public class AdministrationTests
    {
        /// <summary>
        /// The admin services on 016's host with AppHostHandle as its setup provider, as
        /// AppHostHandle.Start makes it (the tracker is registered as Start registers each
        /// IStatefulAgentComponent), on a loopback port.
        /// </summary>
        [Fact]
        public void AdminServiceGivesItsInfoRunsAProcessAndTimesTheCalls()
        {
            string dir = ConfigDomain.NewTempDir();
            string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
            {
                string services = Path.Combine(ConfigDomain.Dir, "HostedServices");
                Directory.CreateDirectory(services);
                Directory.CreateDirectory(services + "-backup-20240101120000");
                File.WriteAllText(Path.Combine(services, AppHostHandle.ServicesManifestFileName), "{'files':[]}");
                AppHostHandle.SetServicesPaths(services);
                var tracker = new AdministrationPerformanceTracker();
                tracker.Start();
                AppHostHandle.Container.Register(tracker);

                string url = string.Format("http://127.0.0.1:{0}/", Web.WebHostFixture.FreePort());
                var host = DynamicLongRunningAppHostHttpListener.Create("admin", false, new[] { typeof(AppHostHandle).Assembly }, new AppHostHandle());
                host.Start(url);
                try
                {
                    var client = new JsonServiceClient(url);
                    var info = client.Post(new AdministrationServiceInfo()).Info;
                    var run = client.Post(new InvokeProcess { FileName = "/bin/sh", Arguments = "-c \"echo out; echo err 1>&2; exit 3\"" });
                    var missing = client.Post(new InvokeProcess { FileName = Path.Combine(services, "missing.sh") });
                    var perf = client.Post(new AdministrationServicePerfStats()).PerformanceMetrics;
                    ConfigDomain.Return(string.Join("|",
                        info.ServicesPath == services, info.ServicesBackupPath == services + "-backup",
                        string.Join(",", info.AvailableBackups.Select(Path.GetFileName)), info.CurrentManifest,
                        run.IsSuccessful, run.ExitCode, run.StdOut.Trim(), run.StdErr.Trim(),
                        missing.IsSuccessful, missing.ResponseStatus.Message,
                        perf[typeof(InvokeProcessResponse).FullName].Count, perf[typeof(AdministrationServiceInfoResponse).FullName].Count));
                }
                finally
                {
                    host.Stop();
                }
            }, dir);
            Directory.Delete(dir, true);

            Assert.Equal("True|True|HostedServices-backup,HostedServices-backup-20240101120000|{'files':[]}|True|3|out|err|False|File not found.|2|1", result);
        }

        /// <summary>
        /// AsyncProcess keeps an empty line of the output and what follows it, and kills a process
        /// that outlives its timeout, so its streams close at once.
        /// </summary>
        [Fact]
        public void AsyncProcessKeepsEmptyLinesAndKillsAProcessThatTimesOut()
        {
            var run = AsyncProcess.Invoke("/bin/sh", "-c \"echo a; echo; echo b\"").Result;
            var slow = AsyncProcess.Invoke("/bin/sleep", "30", null, null, 500, 5000).Result;

            Assert.Equal("a\n\nb\n", run.StdOut);
            Assert.True(slow.TimedOut);
            Assert.True(slow.StdOutClosed && slow.StdErrClosed);
        }

        /// <summary>
        /// A "(" after the timestamp token's "]" is other text, not the token's format.
        /// </summary>
        [Fact]
        public void TimestampTokenTakesNoFormatFromTextAfterIt()
        {
            var input = RalmeNex.Administration.Model.PackageAction.CreateAndExpandInput("log[timestamp]-(1).txt", null, null, null, null);

            Assert.Matches(@"^log\d{14}-\(1\)\.txt$", input.Value);
        }

        /// <summary>
        /// The administration service's way in: a domain named AdministrationDomain-n whose base is
        /// the services folder, AppHostHandle made there and started. A folder without 015's push
        /// file DTO (RalmeNex.Transfer) is refused, after the manifest of what it holds is written.
        /// </summary>
        [Fact]
        public void StartRefusesAServicesFolderWithoutThePushFileDto()
        {
            string services = Path.Combine(ConfigDomain.NewTempDir(), "HostedServices");
            Directory.CreateDirectory(services);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
                .Where(f => !Path.GetFileName(f).StartsWith("RalmeNex.Transfer")))
                File.Copy(file, Path.Combine(services, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(services, "administration.config"), "<?xml version=\"1.0\"?><configuration/>");
            var setup = new AppDomainSetup { ApplicationBase = services, ConfigurationFile = "administration.config", ShadowCopyFiles = "false" };
            AppDomain domain = AppDomain.CreateDomain("AdministrationDomain-1", null, setup);
            try
            {
                var handle = (AppHostHandle)domain.CreateInstanceFromAndUnwrap(Path.Combine(services, "RalmeNex.Administration.dll"), typeof(AppHostHandle).FullName);

                Assert.Throws<AgentStartupException>(() => handle.Start(null, false));
                Assert.Contains("'name': 'RalmeNex.Administration.dll'", File.ReadAllText(Path.Combine(services, AppHostHandle.ServicesManifestFileName)));
                Assert.True(Directory.Exists(services + "-audits"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(Path.GetDirectoryName(services), true);
            }
        }
    }
}
