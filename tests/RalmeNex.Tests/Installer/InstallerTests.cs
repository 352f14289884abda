using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace RalmeNex.Tests.Installer
{
    /// <summary>Runs ATMInstaller.exe under Mono from an empty folder, as README starts it.</summary>
    public class InstallerTests
    {
        [Fact]
        public void HelpPrintsTheUsageAndLogsTheAction()
        {
            string dir = ConfigDomain.NewTempDir();
            string output = RunInstaller(dir, "-h");

            Assert.Contains("Usage: ATMInstaller", output);
            Assert.Contains("-cf:<file>", output);
            Assert.Contains("Action: [Help]", ReadLog(dir));
        }

        [Fact]
        public void VersionPrintsTheAssemblyTitle()
        {
            string[] lines = RunInstaller(ConfigDomain.NewTempDir(), "-v").Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            Assert.Contains("ATMInstaller", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("Usage:"));
        }

        /// <summary>
        /// Each package, written out and extracted as installService does, holds its agent as the installer
        /// then runs it: the ATM agent's exe at the root with its config to restore (not the exe's own .config,
        /// which an update copies in from the backup), and the admin agent's Service\ exe with its config, whose
        /// hosted services folder is the package's HostedServices\.
        /// </summary>
        [Fact]
        public void PackagesHoldEachAgentWithItsConfig()
        {
            string dir = ConfigDomain.NewTempDir();
            string atm = ExtractPackage("ATMInstaller.Packages.fileserver.zip", Path.Combine(dir, "fileserver.zip"), Path.Combine(dir, "ATMAgent"));
            string admin = ExtractPackage("ATMInstaller.Packages.admin.agent.service.zip", Path.Combine(dir, "admin.agent.service.zip"), Path.Combine(dir, "AdministrationAgent"));

            Assert.True(File.Exists(Path.Combine(atm, "RalmeNex.FileServerService.exe.config.default")));
            Assert.False(File.Exists(Path.Combine(atm, "RalmeNex.FileServerService.exe.config")));
            using (ZipArchive defaults = ZipFile.OpenRead(Path.Combine(atm, "defaultconfigs.zip")))
                Assert.Contains(defaults.Entries, e => e.FullName == "RalmeNex.FileServerService.exe.config");
            // The installer's next step: the agent's install restores its config and names the service it looks for.
            string output = Run(Path.Combine(atm, "RalmeNex.FileServerService.exe"), "-i -a", atm, "");
            Assert.Contains("ProcessIdentity.Loaded: True == RalmeNex.ATMAgent", output);

            string service = Path.Combine(admin, "Service");
            Assert.True(File.Exists(Path.Combine(service, "RalmeNex.AdministrationService.exe")));
            XDocument config = XDocument.Load(Path.Combine(service, "RalmeNex.AdministrationService.exe.config"));
            Assert.Equal("Jaguar.Administration.Service", (string)config.Root.Element("ralmenex.process").Attribute("name"));
            string servicesDir = (string)config.Root.Element("appSettings").Elements("add")
                .Single(e => (string)e.Attribute("key") == "jaguar.admin.servicesdir").Attribute("value");
            string hosted = Path.GetFullPath(Path.Combine(service, servicesDir));
            Assert.Equal(Path.GetFullPath(Path.Combine(admin, "HostedServices")), hosted);
            Assert.True(File.Exists(Path.Combine(hosted, "administration.config")));
            Assert.True(File.Exists(Path.Combine(hosted, "RalmeNex.Administration.dll")));
        }

        /// <summary>
        /// Install first reaches the ACL of the NCR upload folder, uninstall the service control manager; Mono
        /// has neither, and the installer reports it as its own fatal error, on the console and in its log.
        /// </summary>
        [Theory]
        [InlineData("-t -s", "Running the NCR setup...", "System.PlatformNotSupportedException")]
        [InlineData("-tu -s", "Running the NCR cleanup...", "System.NotImplementedException")]
        public void SilentTestInstallAndUninstallEndInTheFatalError(string args, string firstStep, string error)
        {
            string dir = ConfigDomain.NewTempDir();
            string output = RunInstaller(dir, args);

            Assert.Contains(firstStep, output);
            Assert.Contains("Fatal error: ", output);
            string log = ReadLog(dir);
            Assert.Contains("Fatal error: ", log);
            Assert.Contains(error, log);
        }

        /// <summary>
        /// Revert lists the ATMAgent backup folders beside the installed one, asks again on 0 or a word, and
        /// aborts on an empty answer; a listed number goes on to the restore, which stops at the service
        /// control manager.
        /// </summary>
        [Fact]
        public void RevertMenuTakesOnlyAListedNumberOrAnEmptyAnswer()
        {
            string dir = ConfigDomain.NewTempDir();
            string root = Path.Combine(dir, "C:", "Program Files", "RalmeNex");
            foreach (string folder in new[] { "ATMAgent", "ATMAgent20221021073443550", "ATMAgent2023010203040506" })
                Directory.CreateDirectory(Path.Combine(root, folder));

            string output = RunInstaller(dir, "-r", "0\nfirst\n\n");
            Assert.Contains(") ATMAgent20221021073443550", output);
            Assert.Contains(") ATMAgent2023010203040506", output);
            Assert.DoesNotContain(") ATMAgent" + Environment.NewLine, output);
            Assert.Equal(2, output.Split(new[] { "Enter a number from 1 to 2" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Revert aborted.", output);
            Assert.DoesNotContain("Fatal error", output);

            output = RunInstaller(dir, "-r", "2\n");
            Assert.DoesNotContain("Enter a number from 1 to 2", output);
            Assert.Contains("Uninstalling service [RalmeNex.ATMAgent]...", output);
            Assert.Contains("Fatal error: ", output);
            Assert.Contains("System.NotImplementedException", ReadLog(dir));
        }

        private static string ExtractPackage(string resourceName, string localPackagePath, string installPath)
        {
            Directory.CreateDirectory(installPath);
            using (Stream stream = typeof(ATMInstaller.Args).Assembly.GetManifestResourceStream(resourceName))
            using (var archive = new FileStream(localPackagePath, FileMode.Create))
                stream.CopyTo(archive);
            ZipFile.ExtractToDirectory(localPackagePath, installPath);
            return installPath;
        }

        /// <summary>The log under the folder's c: (or C:, which MONO_IOMAP takes for it once it exists).</summary>
        private static string ReadLog(string dir)
        {
            return File.ReadAllText(Directory.GetFiles(dir, "ATMInstaller.log", SearchOption.AllDirectories).Single());
        }

        private static string RunInstaller(string dir, string args, string input = "")
        {
            return Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ATMInstaller.exe"), args, dir, input);
        }

        private static string Run(string exe, string args, string dir, string input)
        {
            using (Process process = Processes.Start(dir, "mono \"" + exe + "\" " + args))
            {
                string output = Processes.Finish(process, input);
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
