using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using RalmeNex.Tests.Web;
using Xunit;

namespace RalmeNex.Tests.Transfer
{
    /// <summary>
    /// Two ATM agents (010) run under Mono from folders of their own, on loopback: a listener agent as
    /// a service (mono-service), and a console agent (-c, in a terminal) whose pushers and pullers
    /// point at it. The listener's contexts: atm-1 (pushed files, under the path context, with
    /// control files and a registration monitor), outbox and keep (pull sets); none for atm-2.
    /// </summary>
    public class PushPullTests : IClassFixture<PushPullTests.Agents>
    {
        /// <summary>
        /// Four levels up from the test output folder lies the file server project's Debug build.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "RalmeNex.FileServerService", "bin", "Debug"));

        private readonly Agents _agents;

        public PushPullTests(Agents agents)
        {
            _agents = agents;
        }

        [Fact]
        public void PusherSendsItsOldEnoughFilesIntoTheListenerContextAndDeletesThem()
        {
            string dir = _agents.Dir;
            byte[] big = Write(Path.Combine(dir, "out", "big.bin"), 20000);
            byte[] small = Write(Path.Combine(dir, "out", "sub", "small.txt"), 10);
            // Written now, so it is younger than the atm-1 file set's 5-minute fileInterval and is
            // never sent.
            Write(Path.Combine(dir, "out", "young.txt"), 10, DateTime.Now);

            // Sent files leave the source folder once the listener has them; the young one stays.
            WaitFor(() => Directory.GetFiles(Path.Combine(dir, "out"), "*", SearchOption.AllDirectories).Length == 1);
            Assert.True(File.Exists(Path.Combine(dir, "out", "young.txt")));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "in", "big.bin")));
            // The subfolder of the source is kept under the listener's folder.
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "in", "sub", "small.txt")));
            // Each transferred file gets a control file with the context's "done" extension.
            Assert.True(File.Exists(Path.Combine(dir, "in", "big.bin.done")));
            Assert.True(File.Exists(Path.Combine(dir, "in", "sub", "small.txt.done")));
            Assert.False(File.Exists(Path.Combine(dir, "in", "young.txt")));
            // Nothing stays in the context's transferTemporaryFolder once a transfer completes.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "in", "Transferring")));

            // The context's registration monitor told the master of the pusher's registration.
            WaitFor(() => _agents.Heartbeats().Contains("\"LocalId\":\"atm-1\""));
        }

        [Fact]
        public void ListenerWithNoContextForAPusherRefusesItsRegistrationAndItsFilesStay()
        {
            string refused = Path.Combine(_agents.Dir, "out2", "refused.txt");
            // The atm-2 pusher reads out2, and the listener has no atm-2 context.
            Write(refused, 10);

            // The listener logs the refusal and the console logs the waiting file count. Both are
            // needed before the file's presence is checked.
            WaitFor(() => Agents.Log(_agents.ListenerDir).Contains("Could not get cryptohost using supplied context [atm-2]")
                && Agents.Log(_agents.ConsoleDir).Contains("Pusher [atm-2] is not registered with [" + _agents.ListenerUrl + "]; [1] files wait."));
            Assert.True(File.Exists(refused));
        }

        [Fact]
        public void PullerFetchesTheListenersFileSetCheckingHashesAndDeletesTheFilesThere()
        {
            string dir = _agents.Dir;
            byte[] one = Write(Path.Combine(dir, "outbox", "one.bin"), 20000);
            byte[] two = Write(Path.Combine(dir, "outbox", "two.txt"), 10);

            // The outbox puller has deleteRemoteFiles="true", so the listener's folder empties.
            WaitFor(() => Directory.GetFiles(Path.Combine(dir, "outbox")).Length == 0);
            Assert.Equal(one, File.ReadAllBytes(Path.Combine(dir, "pulled", "one.bin")));
            Assert.Equal(two, File.ReadAllBytes(Path.Combine(dir, "pulled", "two.txt")));
        }

        [Fact]
        public void PullerThatKeepsRemoteFilesLeavesThemOnTheListener()
        {
            string dir = _agents.Dir;
            byte[] kept = Write(Path.Combine(dir, "keep", "kept.txt"), 10);

            string local = Path.Combine(dir, "kept", "kept.txt");
            // Waits for the full content, since the file may exist before it is completely
            // written.
            WaitFor(() => File.Exists(local) && File.ReadAllBytes(local).SequenceEqual(kept));
            // The keep puller has deleteRemoteFiles="false", so the source file stays.
            Assert.Equal(kept, File.ReadAllBytes(Path.Combine(dir, "keep", "kept.txt")));
        }

        [Fact]
        public void InstallPromptWritesThePusherIntoTheConfigAndEndsWithTheInstallersError()
        {
            string dir = ConfigDomain.NewTempDir();
            File.Copy(Path.Combine(Bin, "RalmeNex.FileServerService.exe"), Path.Combine(dir, "RalmeNex.FileServerService.exe"));
            File.Copy(Path.Combine(Bin, "defaultconfigs.zip"), Path.Combine(dir, "defaultconfigs.zip"));

            string output;
            using (Process agent = Processes.Start(dir, "mono RalmeNex.FileServerService.exe -i -p", Bin))
                // FI code, pusher (enabled, name, timers, set, folder, subfolders, age, listener), then the defaults.
                output = Processes.Finish(agent, "FI02\ntrue\natm-7\n0.00:00:10\n0.01:00:00\nout\n" + dir + "\ntrue\n0.00:00:05\nhttp://127.0.0.1:8002/\n\n\n\n\n\n\n");

            Assert.Contains("Configuration Saved.", output);
            // The config is saved before the service install fails.
            Assert.Contains("An unexpected error occurred while installing service.", output);
            var config = new XmlDocument();
            config.Load(Path.Combine(dir, "RalmeNex.FileServerService.exe.config"));
            XmlNode fileServer = config.SelectSingleNode("/configuration/ralmenex.fileserverV2/fileServer");
            Assert.Equal("FI02", fileServer.Attributes["name"].Value);
            XmlNode pusher = fileServer.SelectSingleNode("pusherConfigurations/pusher[@name='atm-7']");
            Assert.Equal(dir, pusher.Attributes["sourceDir"].Value);
            Assert.Equal("http://127.0.0.1:8002/", pusher.Attributes["listenerUrl"].Value);
            Assert.Equal("out", pusher.SelectSingleNode("fileSet").Attributes["setName"].Value);
            // The listener keeps the default base URL from the defaults answered with empty lines.
            Assert.Equal("http://127.0.0.1:8001/", fileServer.SelectSingleNode("listenerConfiguration").Attributes["baseUrl"].Value);
        }

        /// <summary>Writes random bytes, last written an hour ago unless given.</summary>
        private static byte[] Write(string path, int length, DateTime? written = null)
        {
            var bytes = new byte[length];
            // Seeded with the length, so files of the same length get the same bytes.
            new Random(length).NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            // An hour old by default, so the file is past the 5-minute file age and is picked up.
            File.SetLastWriteTime(path, written ?? DateTime.Now.AddHours(-1));
            return bytes;
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls up to 1200 × 100 ms = 2 minutes.
            for (int i = 0; i < 1200 && !done(); i++)
                Thread.Sleep(100);
            // Checked once more so a timeout fails the assertion instead of passing silently.
            Assert.True(done());
        }

        /// <summary>
        /// One pair of agents serves every test in the class, so each test uses its own source
        /// folder.
        /// </summary>
        public class Agents : IDisposable
        {
            private const string Crypto = "<cryptoConfiguration registrator=\"RalmeNex.Crypto.Registrators.AlwaysTrueRegistrator, RalmeNex.Crypto\" keySize=\"2048\" keyType=\"AES\" />";
            /// <summary>
            /// A 1-second timerInterval makes jobs run promptly. The 1-hour registration timer
            /// keeps re-registration out of the waits.
            /// </summary>
            private const string Job = "enabled=\"true\" listenerUrl=\"{0}\" timerInterval=\"00:00:01\" registrationTimerInterval=\"01:00:00\"";

            private readonly HttpListener _master = new HttpListener();
            private readonly StringBuilder _heartbeats = new StringBuilder();
            private readonly Process _console;

            public Agents()
            {
                Dir = ConfigDomain.NewTempDir();
                ListenerDir = Directory.CreateDirectory(Path.Combine(Dir, "listener")).FullName;
                ConsoleDir = Directory.CreateDirectory(Path.Combine(Dir, "atm")).FullName;
                ListenerUrl = string.Format("http://127.0.0.1:{0}/", WebHostFixture.FreePort());
                string masterUrl = string.Format("http://127.0.0.1:{0}/", WebHostFixture.FreePort());
                _master.Prefixes.Add(masterUrl);
                _master.Start();
                // Answer re-arms itself, so one call here serves every heartbeat.
                _master.BeginGetContext(Answer, null);

                string job = string.Format(Job, ListenerUrl);
                Program(ListenerDir, masterUrl, "<listenerConfiguration enabled=\"true\" baseUrl=\"" + ListenerUrl + "\"><contexts>"
                    + "<context key=\"atm-1\" name=\"pushed\" enabled=\"true\" sourceFolder=\"" + Path.Combine(Dir, "in", "[PathContext]") + "\" controlFileExtension=\"done\" transferTemporaryFolder=\"Transferring\">" + Crypto
                    + "<registrationMonitorConfiguration enabled=\"true\" notificationInterval=\"00:15:00\" stateCheckInterval=\"00:05:00\" expectedRegistrationsFile=\"" + Path.Combine(Dir, "expected.txt")
                    + "\" activeRegistrationsFile=\"" + Path.Combine(Dir, "active.txt") + "\" /></context>"
                    + "<context key=\"outbox\" name=\"outbox\" enabled=\"true\" sourceFolder=\"" + Path.Combine(Dir, "outbox") + "\">" + Crypto + "<fileSet setName=\"outbox\" /></context>"
                    + "<context key=\"keep\" name=\"keep\" enabled=\"true\" sourceFolder=\"" + Path.Combine(Dir, "keep") + "\">" + Crypto + "</context>"
                    + "</contexts></listenerConfiguration>");
                Program(ConsoleDir, masterUrl, "<listenerConfiguration enabled=\"false\" /><pusherConfigurations>"
                    + "<pusher name=\"atm-1\" " + job + " sourceDir=\"" + Path.Combine(Dir, "out") + "\" searchSubDirs=\"true\">" + Crypto + "<fileSet setName=\"out\" fileInterval=\"00:05:00\" /></pusher>"
                    + "<pusher name=\"atm-2\" " + job + " sourceDir=\"" + Path.Combine(Dir, "out2") + "\">" + Crypto + "</pusher>"
                    + "</pusherConfigurations><pullerConfigurations>"
                    + "<puller name=\"outbox\" " + job + " downloadDir=\"" + Path.Combine(Dir, "pulled") + "\" checkHash=\"true\" deleteRemoteFiles=\"true\">" + Crypto + "</puller>"
                    + "<puller name=\"keep\" " + job + " downloadDir=\"" + Path.Combine(Dir, "kept") + "\" checkHash=\"false\" deleteRemoteFiles=\"false\">" + Crypto + "<fileSet setName=\"keep\" /></puller>"
                    + "</pullerConfigurations>");

                // mono-service returns once the service is started in the background. -l writes
                // the service's pid to service.lock for Dispose.
                using (Process service = Processes.Start(ListenerDir, "mono-service -d:. -l:service.lock RalmeNex.FileServerService.exe", Bin))
                    service.WaitForExit();
                // The listener must be up before the console agent starts, so the first pushes and
                // pulls find it.
                WaitFor(() => Log(ListenerDir).Contains("Starting [File Server Listener] on base URL [" + ListenerUrl + "]"));
                _console = Processes.StartConsole(ConsoleDir, "RalmeNex.FileServerService.exe", Bin);
                // Output is drained with no handler, so the terminal's pipe never fills and blocks
                // the agent.
                _console.OutputDataReceived += (s, e) => { };
                _console.BeginOutputReadLine();
                WaitFor(() => Log(ConsoleDir).Contains("Starting file puller [keep]."));
            }

            public string Dir { get; private set; }

            public string ListenerDir { get; private set; }

            public string ConsoleDir { get; private set; }

            public string ListenerUrl { get; private set; }

            public string Heartbeats()
            {
                lock (_heartbeats) return _heartbeats.ToString();
            }

            /// <summary>The master's side of a heartbeat: keeps the body, answers with an empty response.</summary>
            private void Answer(IAsyncResult result)
            {
                HttpListenerContext context;
                try
                {
                    // EndGetContext throws once Dispose closes the listener, and that ends the
                    // loop.
                    context = _master.EndGetContext(result);
                    // Re-armed before answering, so the next heartbeat is accepted while this one
                    // is handled.
                    _master.BeginGetContext(Answer, null);
                }
                catch (Exception)
                {
                    return;
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                    lock (_heartbeats) _heartbeats.AppendLine(reader.ReadToEnd());
                // The master answers every heartbeat with an empty JSON object.
                byte[] answer = Encoding.UTF8.GetBytes("{}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }

            /// <summary>The program in a folder of its own, with the shipped config holding the given file server and master.</summary>
            private static void Program(string dir, string masterUrl, string fileServer)
            {
                File.Copy(Path.Combine(Bin, "RalmeNex.FileServerService.exe"), Path.Combine(dir, "RalmeNex.FileServerService.exe"));
                string config = File.ReadAllText(Path.Combine(Bin, "..", "..", "App.config"))
                    .Replace("</appSettings>", "<add key=\"jaguar.cryptomonitor.heartbeaturl\" value=\"" + masterUrl + "\" /></appSettings>");
                // Singleline lets .* span lines, and the greedy match replaces everything from the
                // first fileServer tag to the last.
                config = Regex.Replace(config, "<fileServer .*</fileServer>", "<fileServer name=\"FI01\">" + fileServer + "</fileServer>", RegexOptions.Singleline);
                File.WriteAllText(Path.Combine(dir, "RalmeNex.FileServerService.exe.config"), config);
            }

            public static string Log(string dir)
            {
                string log = Path.Combine(dir, "RalmeNex.FileServerService.log");
                // An empty string until the log exists, so WaitFor keeps polling.
                if (!File.Exists(log))
                    return string.Empty;
                // FileShare.ReadWrite, because the running agent holds the log open for writing.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }

            /// <summary>A key press stops the console agent, SIGTERM the service (OnStop).</summary>
            public void Dispose()
            {
                try
                {
                    _console.StandardInput.Write("q");
                    _console.StandardInput.Flush();
                    // Killed if the key press does not stop the agent within 30 s.
                    if (!_console.WaitForExit(30000))
                        _console.Kill();
                }
                finally
                {
                    string lockFile = Path.Combine(ListenerDir, "service.lock");
                    if (File.Exists(lockFile))
                        using (Process kill = Process.Start("kill", File.ReadAllText(lockFile).Trim()))
                            kill.WaitForExit();
                    // Closing the master ends the Answer loop.
                    _master.Close();
                }
            }
        }
    }
}
