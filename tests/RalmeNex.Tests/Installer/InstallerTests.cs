using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RalmeNex.Tests.Installer
{
    /// <summary>Runs ATMInstaller.exe under Mono from an empty folder, as README starts it.</summary>
    public class InstallerTests
    {
        [Fact]
        public void HelpPrintsTheUsageAndLogsTheAction()
        {
            string dir;
            string output = RunInstaller("-h", out dir);

            Assert.Contains("Usage: ATMInstaller", output);
            Assert.Contains("-cf:<file>", output);
            string log = File.ReadAllText(Path.Combine(dir, "c:", "Program Files", "RalmeNex", "ATMInstaller.log"));
            Assert.Contains("Action: [Help]", log);
        }

        [Fact]
        public void VersionPrintsTheAssemblyTitle()
        {
            string dir;
            string[] lines = RunInstaller("-v", out dir).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            Assert.Contains("ATMInstaller", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("Usage:"));
        }

        private static string RunInstaller(string args, out string dir)
        {
            dir = ConfigDomain.NewTempDir();
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ATMInstaller.exe") + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process installer = Process.Start(start))
            {
                installer.StandardInput.Close();
                string output = installer.StandardOutput.ReadToEnd();
                Assert.True(installer.WaitForExit(60000));
                Assert.Equal(0, installer.ExitCode);
                return output;
            }
        }
    }
}
