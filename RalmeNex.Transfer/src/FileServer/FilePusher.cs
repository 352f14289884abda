using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using RalmeNex.Crypto;
using RalmeNex.Crypto.Clients;
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.Clients;
using RalmeNex.Transfer.FileServer.Configuration;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Sends the files of its file set in sourceDir to a listener. Each run finds the files, uploads
    /// each one encrypted in chunks into the folder that the listener gives (at most
    /// maxConcurrentTransfers at once), completes the transfer, which moves them out of the
    /// listener's temporary folder, and deletes the sent files: V2 keeps no archive (its upgrade drops
    /// the V1 pusher's archiveDir and archiveDays). A file that fails stays for the next run. It
    /// pushes only while registered with the listener.
    /// </summary>
    public class FilePusher : PushPullBase
    {
        private static ILog _log = LogManager.GetLogger(typeof(FilePusher));

        private readonly PusherV2ConfigurationElement _config;
        private readonly FileSetBuilderConfig _fileSet;

        public FilePusher(FileServerV2ConfigurationElement fileServerConfig, PusherV2ConfigurationElement config)
            : base(config)
        {
            _config = config;
            _fileSet = new FileSetBuilderConfig(config.FileSetConfig) { SearchSubDirectories = config.SearchSubDirs };
        }

        protected override async Task Run()
        {
            string sourceDir = new DirectoryInfo(Utilities.ResolvePath(_config.SourceDir)).FullName.TrimEnd(Path.DirectorySeparatorChar);
            List<RalmeNex.Transfer.FileMetadata> files = new FileSetBuilder().FindFiles(_fileSet, sourceDir);
            if (files.Count == 0)
            {
                return;
            }

            PeerCommunicationState listener = RalmeNex.Crypto.ServiceLocator.KeySet.PeerKeys.Values.FirstOrDefault(p => p.BaseUri == CryptoClient.BaseUri);
            if (CryptoClient.RegistrationState != RegistrationStates.Registered || listener == null)
            {
                _log.WarnFormat("Pusher [{0}] is not registered with [{1}]; [{2}] files wait.", Name, _config.ListenerUrl, files.Count);
                return;
            }

            AsyncProtobufTransferAgent agent = CreateAgent(listener.PublicKeyHash);
            var coordinator = new ChunkyTransferTaskCoordinator();
            var sent = new ConcurrentDictionary<string, string>();
            await ForEachConcurrently(files, async file =>
            {
                try
                {
                    // The path context is the file's folder under sourceDir when the relative path is kept.
                    string folder = Path.GetDirectoryName(file.Path).Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                    string remote = Path.Combine(await agent.GetPushDestinationPathAsync(_config.MaintainRelativePath ? folder : string.Empty), file.Name);
                    // Pushers have no hash check setting, and the check before sending asks the
                    // listener for a file it does not have yet.
                    TransferStatus status = await coordinator.Upload(agent, file.Path, remote, false, true, 0, 5, null, CancellationToken.None);
                    if (status.State == TransferState.Transferred)
                    {
                        sent[remote] = file.Path;
                    }
                    else
                    {
                        _log.WarnFormat("Pusher [{0}] could not send [{1}]: {2}", Name, file.Path, status.Message);
                    }
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Pusher [{0}] could not send [{1}].", Name, file.Path), e);
                }
            });

            if (sent.Count > 0)
            {
                await agent.TransferCompleteAsync(sent.Keys.ToList());
                foreach (KeyValuePair<string, string> pushed in sent)
                {
                    File.Delete(pushed.Value);
                    if (_log.IsInfoEnabled) _log.InfoFormat("Pusher [{0}] sent [{1}] to [{2}].", Name, pushed.Value, pushed.Key);
                }
            }
        }
    }
}
