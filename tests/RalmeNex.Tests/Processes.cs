using System.Diagnostics;
using Xunit;

namespace RalmeNex.Tests
{
    /// <summary>The programs run under Mono from a folder of their own, as README starts them.</summary>
    public static class Processes
    {
        /// <summary>
        /// Starts the shell command in dir with MONO_IOMAP=all and, when given, MONO_PATH (the build folder whose
        /// assemblies the program loads); its standard input and output are redirected.
        /// </summary>
        public static Process Start(string dir, string command, string monoPath = null)
        {
            var start = new ProcessStartInfo("sh", "-c '" + command + "'")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (monoPath != null)
                start.EnvironmentVariables["MONO_PATH"] = monoPath;
            return Process.Start(start);
        }

        /// <summary>
        /// Starts "-c" of the exe in a terminal that script (util-linux) gives it: under Mono, Console.ReadKey
        /// returns at once when stdin is a pipe.
        /// </summary>
        public static Process StartConsole(string dir, string exe, string monoPath)
        {
            return Start(dir, "script -qfc \"mono " + exe + " -c\" /dev/null", monoPath);
        }

        /// <summary>Writes the input, closes it, and returns the whole output once the process has ended.</summary>
        public static string Finish(Process process, string input)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }
    }
}
