using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.CSharp;
using Xunit;

namespace RalmeNex.Tests.Core
{
    public class ProcessIdentityTests
    {
        private const string Sections =
            "<configSections><section name=\"ralmenex.process\" type=\"RalmeNex.Configuration.ProcessIdentityConfigSection, RalmeNex.Core\"/></configSections>";

        /// <summary>
        /// The name fills all three attributes, so each value read back shows which config was
        /// taken. It is inserted without escaping, so it must not contain quotes, '&lt;' or
        /// '&amp;'.
        /// </summary>
        private static string ProcessConfig(string name)
        {
            return "<?xml version=\"1.0\"?><configuration>" + Sections +
                "<ralmenex.process name=\"" + name + "\" displayName=\"" + name + " display\" description=\"" + name + " description\"/></configuration>";
        }

        [Fact]
        public void IdentityIsReadFromTheProcessSection()
        {
            // The identity is read inside ConfigDomain.Run under this config, and only the joined
            // string comes back through ConfigDomain.Return.
            string result = ConfigDomain.Run(ProcessConfig("RalmeNex.ATMAgent"), () =>
                ConfigDomain.Return(string.Join("|", ProcessIdentity.Loaded, ProcessIdentity.Name, ProcessIdentity.DisplayName, ProcessIdentity.Description)));
            Assert.Equal("True|RalmeNex.ATMAgent|RalmeNex.ATMAgent display|RalmeNex.ATMAgent description", result);
        }

        // A small program whose entry assembly is the one EnsureConfigFileExists looks beside: it
        // prints the identity name before and after the bootstrap, and the bootstrap's result.
        private const string Program = @"
class P {
    static void Main() {
        string before = RalmeNex.ProcessIdentity.Name;
        bool ready = RalmeNex.Configuration.Installation.Utilities.EnsureConfigFileExists(null);
        System.Console.WriteLine(""{0}|{1}|{2}"", before.StartsWith(""_""), ready, RalmeNex.ProcessIdentity.Name);
    }
}";

        private static string BuildProgram()
        {
            string dir = ConfigDomain.NewTempDir();
            string binDir = AppDomain.CurrentDomain.BaseDirectory;
            // Every assembly is copied beside boot.exe. RalmeNex.Core then loads from the temp
            // folder, and EnsureConfigFileExists looks there rather than in the test bin folder.
            foreach (string dll in Directory.GetFiles(binDir, "*.dll"))
                File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)));
            var options = new CompilerParameters(new[] { "System.dll", Path.Combine(dir, "RalmeNex.Core.dll") }, Path.Combine(dir, "boot.exe"))
            {
                GenerateExecutable = true,
            };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, Program);
            // A failed compile leaves no boot.exe, and every later Run would then fail less
            // clearly.
            Assert.False(results.Errors.HasErrors);
            return dir;
        }

        private static string Run(string dir)
        {
            string exe = Path.Combine(dir, "boot.exe");
            // Under Mono the exe is started through the mono command with its path quoted.
            // Elsewhere it is started directly with no arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = dir,
            };
            using (Process p = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, so a child that fills the
                // redirected pipe cannot block both processes.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                string[] lines = output.Trim().Split('\n');
                // Only the last line is compared, so earlier output is ignored. Trim also drops
                // the '\r' that splitting "\r\n" on '\n' leaves.
                return lines[lines.Length - 1].Trim();
            }
        }

        [Fact]
        public void ConfigFallsBackFromDefaultFileToZipAndTheProcessReadsTheNewFile()
        {
            // The steps share one folder and must stay in this order, because each run sees the
            // files that earlier steps left behind.
            string dir = BuildProgram();
            string config = Path.Combine(dir, "boot.exe.config");

            // No config, no default, no zip: nothing to bootstrap from.
            Assert.StartsWith("True|False|_", Run(dir));

            // The zip is used when there is no .config.default.
            string zipDir = ConfigDomain.NewTempDir();
            File.WriteAllText(Path.Combine(zipDir, "boot.exe.config"), ProcessConfig("FromZip"));
            // CreateFromDirectory stores entries relative to zipDir, so boot.exe.config sits at
            // the zip's root.
            ZipFile.CreateFromDirectory(zipDir, Path.Combine(dir, "defaultconfigs.zip"));
            Assert.Equal("True|True|FromZip", Run(dir));
            Assert.True(File.Exists(config));

            // The .config.default comes before the zip.
            File.Delete(config);
            // The zip is still present here, so this run shows that the .default wins over it.
            File.WriteAllText(config + ".default", ProcessConfig("FromDefault"));
            Assert.Equal("True|True|FromDefault", Run(dir));

            // An existing config is used as it is.
            File.WriteAllText(config, ProcessConfig("Existing"));
            // Only when a config exists at startup does the name read before the bootstrap not
            // start with "_".
            Assert.Equal("False|True|Existing", Run(dir));
        }
    }
}
