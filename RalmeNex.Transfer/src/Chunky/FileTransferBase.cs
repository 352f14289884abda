using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;

namespace RalmeNex.Transfer.Chunky
{
    /// <summary>
    /// One file transfer run on a background worker through an ITransferAgent, in chunks. The
    /// worker reports a TransferStatus as the user state of each progress event and ends with it
    /// as its result; a failure ends the worker with the error.
    /// </summary>
    public abstract class FileTransferBase : BackgroundWorker
    {
        /// <summary>
        /// Upload reads at most this many bytes per chunk, and download asks for this many per
        /// request.
        /// </summary>
        protected const int ChunkSize = 16438;

        protected FileTransferBase(ITransferAgent transferAgent, string localFile, string remoteFile)
        {
            // ReportProgress throws InvalidOperationException unless this is set, and both
            // Progress and OnDoWork call it.
            WorkerReportsProgress = true;
            // Lets CancelAsync raise CancellationPending, which the Transfer loops check before
            // each chunk.
            WorkerSupportsCancellation = true;
            TransferAgent = transferAgent;
            LocalFilePath = localFile;
            RemoteFilePath = remoteFile;
        }

        protected ITransferAgent TransferAgent { get; private set; }

        public ChunkyTransferCoordinator.ChunkyTransferKey Key { get; set; }

        /// <summary>
        /// The base constructor leaves this null. Each subclass sets it, and OnDoWork dereferences
        /// it first thing.
        /// </summary>
        public TransferStatus TransferStatus { get; set; }

        public string LocalFilePath { get; set; }

        public string RemoteFilePath { get; set; }

        /// <summary>
        /// The checksum of the remote file, read after the transfer to verify it.
        /// </summary>
        public string RemoteFileHash { get; set; }

        public bool Overwrite { get; set; }

        /// <summary>
        /// The SHA-256 of the file's contents as upper-case hex.
        /// </summary>
        public static string CalcFileHash(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // BitConverter gives dash-separated pairs such as "AB-CD". Dropping the dashes
                // leaves 64 hex characters for the 32-byte digest.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            TransferStatus.ShouldOverwrite = Overwrite;
            TransferStatus.State = TransferState.Transferring;
            Transfer(e);
            // A cancelled run skips hash verification. RunWorkerCompleted then reports Cancelled,
            // and reading its Result throws.
            if (e.Cancel)
            {
                TransferStatus.State = TransferState.Canceled;
            }
            else
            {
                TransferStatus.State = TransferState.CheckingFileHash;
                // Reports the CheckingFileHash state at 100% before the remote checksum is
                // requested.
                ReportProgress(100, TransferStatus);
                RemoteFileHash = TransferAgent.GetFileMetadata(RemoteFilePath, true).Checksum;
                var localHash = CalcFileHash(LocalFilePath);
                // This comparison is ordinal and case-sensitive, so the remote checksum matches
                // only if it is also upper-case hex with no separators.
                TransferStatus.HashcodeResults = localHash == RemoteFileHash;
                TransferStatus.HashcodeReport = string.Format("Local hash:  {0}\r\nRemote hash: {1}", localHash, RemoteFileHash);
                TransferStatus.State = TransferStatus.HashcodeResults ? TransferState.Transferred : TransferState.TransferFailed;
            }
            e.Result = TransferStatus;
        }

        /// <summary>
        /// Moves the file chunk by chunk, updating BytesTransferred and reporting progress, and
        /// sets e.Cancel when cancellation was asked for.
        /// </summary>
        protected abstract void Transfer(DoWorkEventArgs e);

        protected void Progress(long bytesTransferred, long length)
        {
            TransferStatus.BytesTransferred = bytesTransferred;
            // A zero length reports 100 instead of dividing by zero. For example, 16438 of 65752
            // bytes gives 1643800 / 65752 = 25.
            ReportProgress(length == 0 ? 100 : (int)(bytesTransferred * 100 / length), TransferStatus);
        }
    }

    public class FileTransferUpload : FileTransferBase
    {
        public FileTransferUpload(ITransferAgent transferAgent, string localFile, string remoteFile)
            : base(transferAgent, localFile, remoteFile)
        {
            TransferStatus = new TransferStatus(new FileInfo(localFile), remoteFile);
        }

        protected override void Transfer(DoWorkEventArgs e)
        {
            using (var fs = new FileStream(LocalFilePath, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[ChunkSize];
                long offset = 0;
                // This is a do loop, so an empty file still sends one zero-length chunk at offset
                // 0.
                do
                {
                    if (CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    int read = fs.Read(buffer, 0, buffer.Length);
                    // The copy is sized to the bytes read, so a short last chunk carries no stale
                    // bytes from earlier reads.
                    var chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);
                    TransferAgent.AppendChunk(RemoteFilePath, chunk, offset, Overwrite);
                    offset += read;
                    Progress(offset, fs.Length);
                } while (offset < fs.Length);
            }
        }
    }

    public class FileTransferDownload : FileTransferBase
    {
        public FileTransferDownload(ITransferAgent transferAgent, string localFile, string remoteFile)
            : base(transferAgent, localFile, remoteFile)
        {
            TransferStatus = new TransferStatus(new FileMetadata { Path = remoteFile }, localFile, true, false);
        }

        protected override void Transfer(DoWorkEventArgs e)
        {
            // Fetched before the existence check, so Source holds the remote metadata even when
            // the download is refused.
            var remote = TransferAgent.GetFileMetadata(RemoteFilePath, false);
            TransferStatus.Source = remote;
            if (File.Exists(LocalFilePath) && !Overwrite)
            {
                throw new InvalidOperationException(string.Format("Unable to download to local file [{0}]; it already exists.", LocalFilePath));
            }
            // GetFullPath gives a bare file name a directory part. Without it GetDirectoryName
            // returns an empty string and CreateDirectory throws.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LocalFilePath)));
            // FileMode.Create truncates an existing file, and that file is reached only when
            // Overwrite is set.
            using (var fs = new FileStream(LocalFilePath, FileMode.Create, FileAccess.Write))
            {
                long offset = 0;
                while (offset < remote.Size)
                {
                    if (CancellationPending)
                    {
                        // The partly written local file stays on disk.
                        e.Cancel = true;
                        return;
                    }
                    var chunk = TransferAgent.DownloadChunk(RemoteFilePath, offset, ChunkSize);
                    fs.Write(chunk, 0, chunk.Length);
                    // Advances by the bytes actually received, which may be fewer than ChunkSize.
                    offset += chunk.Length;
                    Progress(offset, remote.Size);
                }
            }
        }
    }
}
