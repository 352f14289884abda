using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.Clients;
using RalmeNex.Transfer.FileServer.Configuration;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Fetches a listener's file set into downloadDir. Each run asks the listener for the files of
    /// its fileSet (the listener context's own set when it has none), downloads each one in chunks
    /// (at most maxConcurrentTransfers at once), checking its hash when checkHash is set, and deletes
    /// each fetched file on the listener when deleteRemoteFiles is set.
    /// </summary>
    public class FilePuller : PushPullBase
    {
        private static ILog _log = LogManager.GetLogger(typeof(FilePuller));

        private readonly PullerV2ConfigurationElement _config;
        private readonly FileSetBuilderConfig _fileSet;

        public FilePuller(FileServerV2ConfigurationElement fileServerConfig, PullerV2ConfigurationElement config)
            : base(config)
        {
            _config = config;
            _fileSet = config.FileSetConfig.ElementInformation.IsPresent ? new FileSetBuilderConfig(config.FileSetConfig) : null;
        }

        protected override async Task Run()
        {
            // Its requests go out plain, so no listener key is needed.
            AsyncProtobufTransferAgent agent = CreateAgent(null);
            List<RalmeNex.Transfer.FileMetadata> files = await agent.GetFileSetAsync(_fileSet, agent.TransferContext);
            string downloadDir = Utilities.ResolvePath(_config.DownloadDirectory);
            var coordinator = new ChunkyTransferTaskCoordinator();
            await ForEachConcurrently(files, async file =>
            {
                try
                {
                    TransferStatus status = await coordinator.Download(agent, Path.Combine(downloadDir, file.Name), file.Path, _config.CheckHash, true, 0, 5, null, CancellationToken.None);
                    if (status.State != TransferState.Transferred)
                    {
                        _log.WarnFormat("Puller [{0}] could not fetch [{1}]: {2} {3}", Name, file.Path, status.Message, status.HashcodeReport);
                        return;
                    }
                    if (_config.DeleteRemoteFiles)
                    {
                        await agent.DeleteFileAsync(file.Path);
                    }
                    if (_log.IsInfoEnabled) _log.InfoFormat("Puller [{0}] fetched [{1}] into [{2}].", Name, file.Path, downloadDir);
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Puller [{0}] could not fetch [{1}].", Name, file.Path), e);
                }
            });
        }
    }
}
