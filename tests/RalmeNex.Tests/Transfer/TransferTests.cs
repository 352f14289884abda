using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net.Appender;
using RalmeNex.Crypto.Clients;
using RalmeNex.Tests.Web;
using RalmeNex.Transfer;
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.Clients;
using RalmeNex.Transfer.FileServer;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers;
using ServiceStack.Plugins.ProtoBuf;
using Xunit;
using ChunkStates = RalmeNex.Transfer.FileServer.Dto.ChunkStates;
using V2 = RalmeNex.Transfer.FileServerV2.Dto;

namespace RalmeNex.Tests.Transfer
{
    /// <summary>
    /// The ATM agent's listener as 010's FileServerHost starts it, from the shipped App.config (on a
    /// free loopback port, its context folder under the test's folder) in an AppDomain of its own,
    /// called over HTTP by the program's own clients.
    /// </summary>
    public class TransferTests
    {
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        internal static void RunInHost(CrossAppDomainDelegate step, Func<string, string, string> edit = null)
        {
            string dir = ConfigDomain.NewTempDir();
            string config = File.ReadAllText(Path.Combine(Root, "RalmeNex.FileServerService", "App.config"))
                .Replace("http://127.0.0.1:8001/", string.Format("http://127.0.0.1:{0}/", WebHostFixture.FreePort()))
                .Replace("sourceFolder=\"PushedFiles\"", "sourceFolder=\"" + Path.Combine(dir, "in") + "\"");
            ConfigDomain.Run(edit == null ? config : edit(config, dir), step, dir);
        }

        /// <summary>Inside the step's domain: starts the listener, runs the test with its URL and folder, stops it.</summary>
        internal static void WithHost(Action<string, string> test)
        {
            ListenerV2ConfigurationElement config = FileServerV2ConfigurationSection.GetSection().FileServerConfig.ListenerConfiguration;
            FileListenerAppHost host = FileListenerAppHost.Create(config);
            host.Init();
            host.Start(config.BaseUrl);
            try
            {
                test(config.BaseUrl, ConfigDomain.Dir);
            }
            catch (Exception e)
            {
                // xunit's assertion exceptions cannot cross back to the test's domain.
                throw new Exception(e.ToString());
            }
            finally
            {
                host.Stop();
            }
        }

        private static byte[] WriteFile(string path, int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        [Fact]
        public void V1JsonAppendsChunksToANewFileAndReadsThemBackWithTheSameChecksum()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                byte[] bytes = WriteFile(Path.Combine(dir, "v1.bin"), 30000);
                string remote = Path.Combine(dir, "in", "v1.bin");
                Directory.CreateDirectory(Path.GetDirectoryName(remote));
                var agent = new AsyncJsonTransferAgent(url);

                agent.AppendChunkAsync(remote, bytes.Take(20000).ToArray(), 0, false, ChunkStates.First, bytes.Length).Wait();
                agent.AppendChunkAsync(remote, bytes.Skip(20000).ToArray(), 20000, false, ChunkStates.Last, bytes.Length).Wait();

                FileMetadata metadata = agent.GetFileMetadataAsync(remote, true).Result;
                Assert.Equal(bytes.Length, metadata.Size);
                Assert.Equal(FileTransferBase.CalcFileHash(Path.Combine(dir, "v1.bin")), metadata.Checksum);
                byte[] back = agent.DownloadChunkAsync(remote, 0, 25000).Result.Concat(agent.DownloadChunkAsync(remote, 25000, 25000).Result).ToArray();
                Assert.Equal(bytes, back);
            }));
        }

        [Fact]
        public void V2ProtobufAppendsChunksIntoTheTemporaryFolderReadsThemBackAndCompletesTheTransfer()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                string local = Path.Combine(dir, "v2.bin");
                byte[] bytes = WriteFile(local, 30000);
                var client = new ProtoBufServiceClient(url);
                var context = new TransferContext { Context = "*" };

                V2.GetPathResponse destination = client.Post(new V2.GetPath { TransferContext = context });
                Assert.True(destination.IsSuccessful, destination.ProcessStatus.Message);
                Assert.Equal(Path.Combine(dir, "in", "Transferring"), destination.Path);
                string remote = Path.Combine(destination.Path, "v2.bin");
                Assert.True(client.Post(new V2.AppendToFile { FilePath = remote, Chunk = bytes.Take(20000).ToArray(), Offset = 0, ChunkState = ChunkStates.First, Length = bytes.Length, TransferContext = context }).IsSuccessful);
                Assert.True(client.Post(new V2.AppendToFile { FilePath = remote, Chunk = bytes.Skip(20000).ToArray(), Offset = 20000, ChunkState = ChunkStates.Last, Length = bytes.Length, TransferContext = context }).IsSuccessful);

                V2.FileMetadataResponse metadata = client.Post(new V2.FileMetadata { FilePath = remote, IncludeChecksum = true, TransferContext = context });
                Assert.Equal(FileTransferBase.CalcFileHash(local), metadata.Metadata.Checksum);
                V2.ForwardFileResponse chunk = client.Post(new V2.ForwardFile { FilePath = remote, Offset = 25000, ChunkSize = 10000, TransferContext = context });
                Assert.Equal(bytes.Skip(25000), chunk.Chunk);

                // The listener moves the file out of the temporary folder and marks it with a control file.
                Assert.True(client.Post(new V2.TransferComplete { Files = new List<string> { remote }, TransferContext = context }).IsSuccessful);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "in", "v2.bin")));
                Assert.True(File.Exists(Path.Combine(dir, "in", "v2.bin.done")));
                Assert.False(File.Exists(remote));
            }));
        }

        [Fact]
        public void RepeatedTransferCompleteReplacesTheDeliveredFiles()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                var client = new ProtoBufServiceClient(url);
                string temporary = Path.Combine(dir, "in", "Transferring");
                Directory.CreateDirectory(temporary);
                var files = new List<string> { Path.Combine(temporary, "same.txt"), Path.Combine(temporary, "other.txt") };

                foreach (string content in new[] { "first", "second" })
                {
                    files.ForEach(f => File.WriteAllText(f, content));
                    V2.TransferCompleteResponse complete = client.Post(new V2.TransferComplete { Files = files, TransferContext = new TransferContext { Context = "*" } });
                    Assert.True(complete.IsSuccessful, complete.ProcessStatus.Message);
                }

                Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "in", "same.txt")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "in", "other.txt")));
                Assert.Empty(Directory.GetFiles(temporary));
            }));
        }

        [Fact]
        public void V2ZipsAFolderThatUnzipsElsewhere()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                byte[] bytes = WriteFile(Path.Combine(dir, "out", "sub", "z.bin"), 1000);
                var client = new ProtoBufServiceClient(url);
                var context = new TransferContext { Context = "*" };
                string archive = Path.Combine(dir, "out.zip");

                Assert.True(client.Post(new V2.Zip { FileName = archive, Directories = new[] { Path.Combine(dir, "out") }, IncludeSubdirectories = true, TransferContext = context }).IsSuccessful);
                V2.UnzipResponse unzipped = client.Post(new V2.Unzip { ArchivePath = archive, ExtractionPath = Path.Combine(dir, "back"), TransferContext = context });
                Assert.True(unzipped.IsSuccessful, unzipped.ProcessStatus.Message);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "back", "out", "sub", "z.bin")));
            }));
        }

        [Fact]
        public void RegisteredClientPushesAFileThroughEncryptedRequests()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                string local = Path.Combine(dir, "secret.bin");
                byte[] bytes = WriteFile(local, 40000);
                var crypto = new AsyncProtobufCryptoClient(url);
                Assert.True(crypto.Register("atm-1", "atm1.local", TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1)).Result);

                // The agent encrypts the path, append and completion requests for the listener it registered with.
                var agent = new AsyncProtobufTransferAgent(url, RalmeNex.Crypto.ServiceLocator.KeySet.PublicKeyHash, false) { TransferContext = new TransferContext { Context = "*" } };
                string remote = Path.Combine(agent.GetPushDestinationPathAsync(null).Result, "secret.bin");
                TransferStatus status = new ChunkyTransferTaskCoordinator().Upload(agent, local, remote, false, false, 0, 0, null, CancellationToken.None).Result;
                Assert.Equal(TransferState.Transferred, status.State);
                Assert.True(agent.TransferCompleteAsync(new List<string> { remote }).Result);

                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "in", "secret.bin")));
                Assert.True(File.Exists(Path.Combine(dir, "in", "secret.bin.done")));

                // A request the listener refuses fails as it does unencrypted: here a start over the delivered file without overwrite.
                AggregateException refused = Assert.Throws<AggregateException>(() => agent.AppendChunkAsync(Path.Combine(dir, "in", "secret.bin"), new byte[] { 1 }, 0, false, ChunkStates.Only, 1).Wait());
                Assert.Contains("overwrite is disabled", refused.ToString());
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "in", "secret.bin")));
                Assert.True(crypto.Unregister("atm-1").Result);
            }));
        }

        [Fact]
        public void PublicKeyV2AnswersWithTheKeyWhoseHashRegistrationGives()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                var crypto = new AsyncProtobufCryptoClient(url);
                Assert.True(crypto.Register("atm-1", "atm1.local", TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1)).Result);
                string registered = RalmeNex.Crypto.ServiceLocator.KeySet.PeerKeys.Keys.Single();

                var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                rsa.FromXmlString(crypto.Post(new RalmeNex.CryptoV2.Dto.PublicKey()).PublicKey);
                Assert.Equal(registered, RalmeNex.Crypto.RsaUtils.GetPublicKeyHash(rsa));
            }));
        }

        [Fact]
        public void ListenerReportsEachChunkStateOfAnAppend()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                var events = new MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(events);
                var client = new ProtoBufServiceClient(url);
                var context = new TransferContext { Context = "*" };
                string remote = Path.Combine(dir, "in", "chunks.bin");
                Func<ChunkStates, long, V2.AppendToFile> chunk = (state, offset) => new V2.AppendToFile
                {
                    FilePath = remote, Chunk = new byte[100], Offset = offset, Overwrite = true, ChunkState = state, Length = 400, TransferContext = context
                };
                client.Post(new V2.EnsurePathExists { Path = Path.Combine(dir, "in"), TransferContext = context });
                Func<string[]> reported = () => events.PopAllEvents().Select(e => e.RenderedMessage)
                    .Where(m => m.StartsWith("Transfer Started") || m.StartsWith("Transfer Status") || m.StartsWith("File Transfer Complete"))
                    .Select(m => m.Substring(0, m.IndexOf(": [") + 3 + (m.StartsWith("Transfer Status") ? 2 : 0))).ToArray();

                client.Post(chunk(ChunkStates.Only, 0));
                Assert.Equal(new[] { "Transfer Started: [", "File Transfer Complete: [" }, reported());

                client.Post(chunk(ChunkStates.First, 0));
                client.Post(chunk(ChunkStates.Middle, 100));
                client.Post(chunk(ChunkStates.Middle, 200));
                client.Post(chunk(ChunkStates.Last, 300));
                Assert.Equal(new[] { "Transfer Started: [", "Transfer Status: [25", "Transfer Status: [50", "File Transfer Complete: [" }, reported());
            }));
        }

        [Fact]
        public void AppendAtTheStartOfAnExistingFileNeedsOverwrite()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                string remote = Path.Combine(dir, "in", "kept.txt");
                WriteFile(remote, 10);
                byte[] before = File.ReadAllBytes(remote);
                var client = new ProtoBufServiceClient(url);
                var append = new V2.AppendToFile { FilePath = remote, Chunk = new byte[] { 1, 2, 3 }, Offset = 0, ChunkState = ChunkStates.Only, Length = 3, TransferContext = new TransferContext { Context = "*" } };

                V2.AppendToFileResponse refused = client.Post(append);
                Assert.False(refused.IsSuccessful);
                Assert.Contains("overwrite is disabled", refused.ProcessStatus.Message);
                Assert.Equal(before, File.ReadAllBytes(remote));

                append.Overwrite = true;
                Assert.True(client.Post(append).IsSuccessful);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(remote));
            }));
        }

        [Fact]
        public void MissingFileGivesAnErrorStatus()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                string missing = Path.Combine(dir, "in", "missing.bin");
                var context = new TransferContext { Context = "*" };
                var client = new ProtoBufServiceClient(url);

                V2.FileMetadataResponse metadata = client.Post(new V2.FileMetadata { FilePath = missing, TransferContext = context });
                Assert.Equal(100, metadata.ProcessStatus.Code);
                Assert.Equal("File not found: " + missing, metadata.ProcessStatus.Message);
                V2.ForwardFileResponse forward = client.Post(new V2.ForwardFile { FilePath = missing, ChunkSize = 10, TransferContext = context });
                Assert.False(forward.IsSuccessful);
                Assert.Null(forward.Chunk);

                // The agents turn the error status into an exception.
                var agent = new AsyncProtobufTransferAgent(url, null, false) { TransferContext = context };
                AggregateException thrown = Assert.Throws<AggregateException>(() => agent.GetFileMetadataAsync(missing, true).Result);
                Assert.Contains("From agent: File not found", thrown.InnerException.Message);
                thrown = Assert.Throws<AggregateException>(() => new AsyncJsonTransferAgent(url).DownloadChunkAsync(missing, 0, 10).Result);
                Assert.Contains("File not found: " + missing, thrown.InnerException.Message);
            }));
        }

        [Fact]
        public void FileSetHoldsTheFilesItsQualifiersAgeAndSubfoldersSelect()
        {
            RunInHost(() => WithHost((url, dir) =>
            {
                string folder = Path.Combine(dir, "in");
                foreach (string name in new[] { "a.txt", "skip.txt", "c.log", Path.Combine("sub", "d.txt") })
                {
                    WriteFile(Path.Combine(folder, name), 5);
                    File.SetLastWriteTime(Path.Combine(folder, name), DateTime.Now.AddHours(-2));
                }
                WriteFile(Path.Combine(folder, "young.txt"), 5);
                // The agent has no transfer context of its own: the request carries the one passed in.
                var agent = new AsyncProtobufTransferAgent(url, null, false);
                var context = new TransferContext { Context = "*" };
                var config = new FileSetBuilderConfig { FileInterval = TimeSpan.FromHours(1) };
                config.Includes.Add("*.txt");
                config.Excludes.Add("skip*");
                Func<FileSetBuilderConfig, string[]> names = c => agent.GetFileSetAsync(c, context).Result
                    .Select(f => f.Path.Substring(folder.Length + 1)).OrderBy(n => n).ToArray();

                Assert.Equal(new[] { "a.txt" }, names(config));
                config.SearchSubDirectories = true;
                Assert.Equal(new[] { "a.txt", Path.Combine("sub", "d.txt") }, names(config));
                // Without a set in the request, the context's own set: every file older than its five seconds.
                Assert.Equal(new[] { "a.txt", "c.log", "skip.txt" }, names(null));
            }));
        }

        /// <summary>
        /// The agent's configure prompt (-p) on a config that still holds only the V1 section upgrades it
        /// to the V2 one and saves the answers there.
        /// </summary>
        [Fact]
        public void ConfigurePromptUpgradesAV1OnlyConfig()
        {
            string bin = Path.Combine(Root, "RalmeNex.FileServerService", "bin", "Debug");
            string dir = ConfigDomain.NewTempDir();
            File.Copy(Path.Combine(bin, "RalmeNex.FileServerService.exe"), Path.Combine(dir, "RalmeNex.FileServerService.exe"));
            string config = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Path.Combine(Root, "RalmeNex.FileServerService", "App.config")),
                "<ralmenex.fileserverV2>.*</ralmenex.fileserverV2>", "<ralmenex.fileserver><fileServer name=\"FI01\">" +
                "<pusherConfiguration enabled=\"false\" name=\"atm-1\" listenerUrl=\"http://127.0.0.1:8002/\" timerInterval=\"00:00:10\"><fileSet setName=\"out\" /></pusherConfiguration>" +
                "<cryptoConfiguration registrator=\"UNSET\" /></fileServer></ralmenex.fileserver>", System.Text.RegularExpressions.RegexOptions.Singleline)
                .Replace("fileserverV2\" type=\"RalmeNex.Transfer.FileServer.Configuration.FileServerV2", "fileserver\" type=\"RalmeNex.Transfer.FileServer.Configuration.FileServer");
            File.WriteAllText(Path.Combine(dir, "RalmeNex.FileServerService.exe.config"), config);

            string output;
            using (var agent = Processes.Start(dir, "mono RalmeNex.FileServerService.exe -p", bin))
                output = Processes.Finish(agent, "FI02\n\n\n\n\n\n\n\n");

            Assert.Contains("Configuration Saved.", output);
            Assert.Contains("<fileServer name=\"FI02\">", File.ReadAllText(Path.Combine(dir, "RalmeNex.FileServerService.exe.config")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void EachContextsControlFileHandlerMarksFilesWithItsOwnExtension()
        {
            string dir = ConfigDomain.NewTempDir();
            Func<string, List<TransferStatus>> received = name =>
            {
                File.WriteAllText(Path.Combine(dir, name), name);
                return new List<TransferStatus> { new TransferStatus(new FileInfo(Path.Combine(dir, name)), name, TransferState.Transferred) };
            };
            var done = new ControlFileTransferStatus(new ContextV2ConfigurationElement { ControlFileExtension = "done" });
            var none = new ControlFileTransferStatus(new ContextV2ConfigurationElement());

            none.TransferComplete(received("a.bin"));
            done.TransferComplete(received("b.bin"));

            Assert.Equal(new[] { "a.bin", "b.bin", "b.bin.done" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }
    }
}
