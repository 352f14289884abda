/*
 * Performs one chunked upload or download over an async transfer agent, which the caller awaits
 * directly rather than queuing. Each direction works through the file in ChunkSize pieces from a
 * given offset, retries failing chunks and reports each stage through IProgress. When the work
 * ends it returns a final TransferStatus. With verification on, Upload first compares the local
 * hash with the remote checksum and sends nothing if they match. With verification on, both
 * directions compare hashes again after the transfer. The shorter overloads fill in defaults:
 * verify, overwrite, start at offset 0 and allow 5 retries.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using log4net;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using RalmeNex.Logic;
using RalmeNex.Transfer.FileServer.Dto;

namespace RalmeNex.Transfer.Chunky
{
    public class ChunkyTransferTaskCoordinator
    {
        private static ILog _log = LogManager.GetLogger(typeof(ChunkyTransferTaskCoordinator));

        /// <summary>
        /// Identifies a transfer by a generated GUID. Equality, ordering and hashing use only that
        /// string, while the context and file names appear in ToString as context-local_remote.
        /// </summary>
        public class ChunkyTransferKey : IComparable
        {
            private string _key;
            private string _context;
            private string _localFile;
            private string _remoteFile;
            private ITransferStatusHandler _handler;

            public ChunkyTransferKey(string context, string localFile, string remoteFile, ITransferStatusHandler handler)
            {
                _context = context;
                _localFile = localFile;
                _remoteFile = remoteFile;
                _key = Guid.NewGuid().ToString();
                _handler = handler;
            }

            public string Key { get { return _key; } }
            public ITransferStatusHandler Handler { get { return _handler; } }
            public string Context { get { return _context; } }
            public string Localfile { get { return _localFile; } }
            public string RemoteFile { get { return _remoteFile; } }

            private string formatKey(string context, string fileKey)
            {
                return String.Format("{0}-{1}", context, fileKey);
            }

            private string formatFileKey(string localFile, string remoteFile)
            {
                return String.Format("{0}_{1}", localFile, remoteFile);
            }

            public override string ToString()
            {
                return formatKey(_context, formatFileKey(_localFile, _remoteFile));
            }

            public override bool Equals(object obj)
            {
                var r = CompareTo(obj);
                return (r == 0);
            }

            public override int GetHashCode()
            {
                return Key.GetHashCode();
            }

            public int CompareTo(object obj)
            {
                var o = obj as ChunkyTransferKey;
                if (o == null)
                    return 1;
                return Key.CompareTo(o.Key);
            }
        }

        private ConcurrentDictionary<ChunkyTransferKey, FileTransferBase> _ongoing;
        private ConcurrentQueue<FileTransferBase> _pending;
        private int _maxOngoingTransfers = 5;
        /// <summary>
        /// Number of bytes read per upload chunk and requested per download chunk; a 40000-byte
        /// file moves as 16438, 16438 and 7124 bytes.
        /// </summary>
        private int ChunkSize = 16438;

        public ChunkyTransferTaskCoordinator() 
        { }

        public int MaxOngoingTransfers { get { return _maxOngoingTransfers; } set { _maxOngoingTransfers = value; } }

        // pull-based file operations
        public async Task<TransferStatus> Upload(IAsyncTransferAgent transferAgent,
                                                 string localFile, 
                                                 string remoteFile,
                                                 bool verifyTransfer,
                                                 bool overwrite,
                                                 int offset,
                                                 int maxRetries,
                                                 IProgress<TransferStatus> progressRpt, 
                                                 CancellationToken cancelToken)
        {
            // chunkState tells AppendChunkAsync where each chunk sits in the file, and offset is
            // the byte position the upload starts or resumes from. offset is advanced only after a
            // chunk is accepted.
            ChunkStates chunkState = ChunkStates.First;
            int chunksSent = 0;
            FileInfo file = new FileInfo(localFile);
            // A missing local file throws FileNotFoundException before any progress is reported.
            if (!file.Exists)
            {
                throw new FileNotFoundException(String.Format("Unable to upload file; file not found: [{0}]", localFile));
            }            
            // Holds the outcome returned at every exit, including the early return when the hashes
            // already match.
            TransferStatus finalStatus = new TransferStatus(file, remoteFile);

            // look for cancel
            cancelToken.ThrowIfCancellationRequested();

            // Shared by the hash checks before and after the transfer; it stays null when
            // verifyTransfer is false.
            Task<String> localHashTask = null;
            if (verifyTransfer)
            {
                // FILE HASH [0]

                // notify that we're about to checking the file hash
                if (progressRpt != null)
                {
                    var ts = new TransferStatus(file, remoteFile);
                    ts.BytesTransferred = file.Length;
                    ts.IsDownload = false;
                    ts.ShouldOverwrite = overwrite;
                    ts.State = TransferState.CheckingFileHash;
                    progressRpt.Report(ts);
                }
                // hash the local file
                localHashTask = Task<String>.Factory.StartNew(() => FileTransferBase.CalcFileHash(file.FullName), cancelToken);

                // hash the remote file
                Task<FileMetadata> remoteFileHashTask = transferAgent.GetFileMetadataAsync(remoteFile, true);

                // wait for both
                Task.WaitAll(new Task[] { localHashTask, remoteFileHashTask });

                // pull hashes from tasks
                String localCs = localHashTask.Result;
                // When the agent returns no metadata, a placeholder text takes the place of the
                // checksum, so the comparison below runs without dereferencing null.
                String remoteCs = (remoteFileHashTask.Result != null ? remoteFileHashTask.Result.Checksum : "METADATA NOT RETURNED");

                // if they're the same, don't transfer
                if (localCs == remoteCs)
                {
                    // Matching hashes end the upload without sending any chunk. The result reports
                    // Transferred, the full file length and both hashes.
                    if (_log.IsDebugEnabled) 
                    { 
                        _log.DebugFormat("File already transferred and metadata matches, not transferring agian. [{0}]", remoteFile); 
                    }
                    finalStatus.HashcodeResults = true;
                    finalStatus.HashcodeReport = string.Format("Hashes match exactly\r\nLocal hash:  {0}\r\nRemote hash: {1}", localCs, remoteCs);
                    finalStatus.State = TransferState.Transferred;
                    finalStatus.BytesTransferred = file.Length;
                    finalStatus.ShouldOverwrite = overwrite;
                    finalStatus.IsDownload = false;
                    if (progressRpt != null)
                    {
                        progressRpt.Report(finalStatus);
                    }
                    return finalStatus;
                }
            }

            // retries counts consecutive failures of the current chunk and is reset after each
            // successful send. failed is a WhyBool whose Reason collects the error text of the
            // last failure.
            int retries = 0;
            WhyBool failed = false;

            // FILE TRANSFER [1]
            // notify that we're transferring
            if (progressRpt != null)
            {
                var status = new TransferStatus(file, remoteFile);
                status.ShouldOverwrite = overwrite;
                status.IsDownload = false;
                status.State = TransferState.Transferring;
                progressRpt.Report(status);
            }    
            Stopwatch sw = new Stopwatch();        
            using(FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read))
            {
                Byte[] buffer = new Byte[ChunkSize];
                // Positioning the read-only stream at offset makes a resumed upload continue from
                // that byte.
                fs.Position = offset;                
                do
                {
                    // The state is set from the stream position before the read: position 0 gives
                    // First and any other position gives Middle. The checks after the read can
                    // change it to Only or Last.
                    if (fs.Position == 0)
                    {                        
                        chunkState = ChunkStates.First;
                    }
                    else
                    {
                        chunkState = ChunkStates.Middle;
                    }
                    if (_log.IsDebugEnabled) _log.DebugFormat("Reading bytes [{0} - {1}] from [{2}]", offset, offset + ChunkSize, file.Name);
                    int readSize = await fs.ReadAsync(buffer, 0, buffer.Length, cancelToken);
                    // A read shorter than ChunkSize is treated as the end of the file. The buffer
                    // is cut to the bytes actually read so no leftover bytes are sent. The chunk
                    // is marked Only if nothing has been sent yet, otherwise Last. For a
                    // 40000-byte file read from offset 0, the third read returns 7124 bytes and is
                    // sent as Last.
                    if (readSize != ChunkSize)
                    {
                        // trim the buffer
                        Byte[] trimmedBuffer = new Byte[readSize];
                        Array.Copy(buffer, trimmedBuffer, readSize);
                        buffer = trimmedBuffer;
                        if (_log.IsDebugEnabled) _log.DebugFormat("Trimming buffer to [{0}] bytes.", readSize);
                        if (chunksSent == 0)
                        {                            
                            chunkState = ChunkStates.Only;
                        }
                        else
                        {
                            chunkState = ChunkStates.Last;
                        }
                    }
                    else
                    {
                        // A full read that ends exactly at the file's end is also marked Last; a
                        // 32876-byte file sends its second chunk that way.
                        if (fs.Position == fs.Length)
                        {                            
                            chunkState = ChunkStates.Last;
                        }
                    }

                    // send buffer
                    if (chunkState != ChunkStates.Middle && buffer.Length == 0)
                    {
                        // we're at EOF already, done here early
                        break;
                    }
                    // Only a non-empty buffer reaches this send. An empty file, or an offset
                    // already at the end, reads 0 bytes and leaves the loop before sending
                    // anything, and the upload still ends as Transferred. The agent gets the
                    // chunk's starting offset, its state and the whole file length.
                    try
                    {
                        if (_log.IsDebugEnabled) 
                        { 
                            _log.DebugFormat("Sending bytes [{0} - {1}] for [{2}]", offset, offset + readSize, remoteFile);
                            sw.Start();
                        }
                        await transferAgent.AppendChunkAsync(remoteFile, buffer, offset, overwrite, chunkState, file.Length);
                        if (_log.IsDebugEnabled)
                        {
                            sw.Stop();                            
                            _log.DebugFormat("Uploading chunk took [{0}]", sw.Elapsed);
                            sw.Reset();
                        }
                        // chunksSent lets a later short read choose between Only and Last.
                        chunksSent++;
                        retries = 0;
                        offset += readSize;

                        // update progress meter
                        if (progressRpt != null)
                        {
                            // Each progress report carries the byte offset reached so far as
                            // BytesTransferred.
                            var status = new TransferStatus(file, remoteFile);
                            status.BytesTransferred = offset;
                            status.IsDownload = false;
                            status.ShouldOverwrite = overwrite;
                            status.State = TransferState.Transferring;
                            progressRpt.Report(status);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Moving the stream back by the bytes just read makes the next pass
                        // re-read and resend the same chunk. The chunk's state is recomputed from
                        // the restored position, and offset has not been advanced.
                        fs.Position -= readSize;
                        // The post-increment compares the count from before this failure. With
                        // maxRetries 5, the first five consecutive failures are retried and the
                        // sixth marks the upload failed, which ends the loop.
                        if (retries++ == maxRetries)
                        {
                            failed = true;
                            failed.Reason.Append(ex.Message);
                        }
                        else
                        {
                            if (_log.IsInfoEnabled) _log.InfoFormat("Encountered an exception during Upload, current attempts [{0}]; {1}", retries, ex);
                        }
                    }
                    // look for cancel
                    cancelToken.ThrowIfCancellationRequested();
                } while (offset < fs.Length && !failed); // while not done sending chunks
            } // using

            // set error status if any
            finalStatus.ShouldOverwrite = overwrite;
            finalStatus.IsDownload = false;
            // A failed upload skips verification and puts the collected error text in Message.
            if (failed)
            {
                finalStatus.State = TransferState.TransferFailed;
                finalStatus.Message = failed.Reason.ToString();
            }
            else
            {
                // VERIFY FILE HASH [2]

                finalStatus.State = TransferState.Transferred;                
                finalStatus.BytesTransferred = file.Length;
                // Verification hashes the local file again and fetches the remote checksum after
                // the upload. A mismatch turns an otherwise complete transfer into TransferFailed,
                // while BytesTransferred stays at the full length.
                if (verifyTransfer)
                {
                    // notify that we're about to checking the file hash
                    if (progressRpt != null)
                    {
                        var ts = new TransferStatus(file, remoteFile);
                        ts.BytesTransferred = file.Length;
                        ts.IsDownload = false;
                        ts.ShouldOverwrite = overwrite;
                        ts.State = TransferState.CheckingFileHash;
                        progressRpt.Report(ts);
                    }
                    // hash the local file
                    localHashTask = Task<String>.Factory.StartNew(() => FileTransferBase.CalcFileHash(file.FullName), cancelToken);

                    // hash the remote file
                    Task<FileMetadata> remoteFileHashTask = transferAgent.GetFileMetadataAsync(remoteFile, true);

                    // wait for both
                    Task.WaitAll(new Task[] { localHashTask, remoteFileHashTask });

                    // pull hashes from tasks
                    String localCs = localHashTask.Result;
                    String remoteCs = (remoteFileHashTask.Result != null ? remoteFileHashTask.Result.Checksum : "METADATA NOT RETURNED");

                    if (localCs == remoteCs)
                    {
                        finalStatus.HashcodeResults = true;
                        finalStatus.HashcodeReport = string.Format("Hashes match exactly\r\nLocal hash:  {0}\r\nRemote hash: {1}", localCs, remoteCs);
                    }
                    else
                    {
                        finalStatus.HashcodeResults = false;
                        finalStatus.HashcodeReport = string.Format("Hashes are different!\r\nLocal hash:  {0}\r\nRemote hash: {1}", localCs, remoteCs);
                        finalStatus.State = TransferState.TransferFailed;
                    }
                }
                else
                {
                    // Without verification, the result counts as a hash success with an empty
                    // report.
                    finalStatus.HashcodeResults = true;
                    finalStatus.HashcodeReport = string.Empty;
                }
            }
            // The final status is also sent as progress, so a progress listener sees the end
            // state.
            if (progressRpt != null)
            {
                progressRpt.Report(finalStatus);
            }
            return finalStatus;
           
        }
        
        // utility method with common defaults
        public async Task<TransferStatus> Upload(IAsyncTransferAgent transferAgent, 
                                                 string localFile, 
                                                 string remoteFile,
                                                 IProgress<TransferStatus> progressRpt, 
                                                 CancellationToken cancelToken)
        {
            // Defaults: verify, overwrite, offset 0 and 5 retries, with the caller's token.
            return await Upload(transferAgent, localFile, remoteFile, true, true, 0, 5, progressRpt, cancelToken);
        }

        // utility method with common defaults
        public async Task<TransferStatus> Upload(IAsyncTransferAgent transferAgent, 
                                                 string localFile, 
                                                 string remoteFile, 
                                                 IProgress<TransferStatus> progressRpt)
        {
            // Uses the same defaults with CancellationToken.None, so no token can cancel this
            // upload.
            return await Upload(transferAgent, localFile, remoteFile, true, true, 0, 5, progressRpt, CancellationToken.None);
        }

        public async Task<TransferStatus> Download(IAsyncTransferAgent transferAgent, 
                                                   string localFile, 
                                                   string remoteFile, 
                                                   bool verifyTransfer,
                                                   bool overwrite,
                                                   int offset,
                                                   int maxRetries,
                                                   IProgress<TransferStatus> progressRpt, 
                                                   CancellationToken cancelToken)
        {
            // The parent folder is created if it is missing. A bare file name has an empty
            // directory part, and creation is skipped for it.
            string localDir = Path.GetDirectoryName(localFile);
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
                if (_log.IsDebugEnabled) _log.Debug(String.Format("Created directory: [{0}]", localDir));
            }
            if (_log.IsDebugEnabled) _log.DebugFormat("Download directory found: [{0}] ", localDir);
            // handle overwrite if necessary
            if (offset == 0)
            {
                // Only a fresh start at offset 0 touches an existing file. With overwrite,
                // File.Create truncates it to zero length; without overwrite,
                // InvalidOperationException is thrown. A resumed download keeps the bytes already
                // on disk.
                if (File.Exists(localFile))
                {
                    if (overwrite)
                    {
                        if (_log.IsDebugEnabled) _log.DebugFormat("Replacing exiting file: [{0}] ", localFile);
                        File.Create(localFile).Close();
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("Unable to download to local file [{0}]; it already exists.", localFile));
                    }
                }
            }
            // The metadata is fetched once, before any chunk. Its Size bounds the loop, and its
            // Checksum is later compared with the local hash.
            FileMetadata remoteMeta = await transferAgent.GetFileMetadataAsync(remoteFile, verifyTransfer);

            int retries = 0;
            WhyBool failed = false;
            // OpenOrCreate together with the seek to offset lets a resumed download write after
            // the existing bytes without truncating them.
            using (FileStream fs = new FileStream(localFile, FileMode.OpenOrCreate, FileAccess.Write))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                // Each pass requests ChunkSize bytes at offset and advances offset by the length
                // actually returned. A 40000-byte remote file takes requests at 0, 16438 and
                // 32876.
                while (offset < remoteMeta.Size && !failed)
                {
                    try
                    {
                        Stopwatch sw = new Stopwatch();
                        if (_log.IsDebugEnabled) 
                        { 
                            _log.DebugFormat("Retrieving remote bytes: [{0}-{1}] from [{2}]", offset, offset + ChunkSize, remoteFile);
                            sw.Start();
                        }
                        var buffer = await transferAgent.DownloadChunkAsync(remoteFile, offset, ChunkSize);
                        // A cancellation thrown here is caught by the catch below like any other
                        // failure, so the check in finally is what carries it out of the method.
                        cancelToken.ThrowIfCancellationRequested();
                        if (_log.IsDebugEnabled) 
                        { 
                            sw.Stop();
                            _log.DebugFormat("Downloading chunk took: [{0}]", sw.Elapsed);
                            sw.Reset();
                        }
                        fs.Write(buffer, 0, buffer.Length);
                        offset += buffer.Length;
                        if (progressRpt != null)
                        {
                            var status = new TransferStatus(remoteMeta, localFile, true, overwrite);
                            status.State = TransferState.Transferring;
                            status.BytesTransferred = offset;
                            progressRpt.Report(status);
                        }
                    }
                    catch (Exception ex)
                    {
                        // retries is not reset in this loop, so it counts failures across the
                        // whole download. With maxRetries 5, the sixth failure on any chunk sets
                        // failed. A failed chunk leaves offset unchanged, so the next pass
                        // requests the same range.
                        if (retries++ == maxRetries)
                        {
                            failed = true;
                            failed.Reason.Append(ex.Message);
                        }
                        else
                        {
                            if (_log.IsInfoEnabled) _log.InfoFormat("Encountered an exception during Download, current attempts [{0}]; {1}", retries, ex);
                        }
                    }
                    finally 
                    {
                        cancelToken.ThrowIfCancellationRequested();                     
                    }
                }
            }
            // The final status is built from the metadata fetched before the transfer, so its size
            // and checksum describe that snapshot.
            TransferStatus finalStatus = new TransferStatus(remoteMeta, localFile, true, overwrite);
            if (failed)
            {
                finalStatus.State = TransferState.TransferFailed;
                finalStatus.Message = failed.Reason.ToString();
            }
            else
            {
                finalStatus.State = TransferState.Transferred;
                finalStatus.BytesTransferred = remoteMeta.Size;
                // Verification hashes the written file synchronously and compares it with the
                // checksum fetched at the start; a mismatch makes the download TransferFailed.
                if (verifyTransfer)
                {
                    if (progressRpt != null)
                    {
                        var ts = new TransferStatus(remoteMeta, localFile, true, overwrite);
                        ts.BytesTransferred = remoteMeta.Size;
                        ts.State = TransferState.CheckingFileHash;
                        progressRpt.Report(ts);
                    }
                    var localCs = FileTransferBase.CalcFileHash(localFile);
                    var remoteCs = remoteMeta.Checksum;
                    if (localCs == remoteCs)
                    {
                        finalStatus.HashcodeResults = true;
                        finalStatus.HashcodeReport = string.Format("Hashes match exactly\r\nLocal hash:  {0}\r\nRemote hash: {1}", localCs, remoteCs);
                    }
                    else
                    {
                        finalStatus.HashcodeResults = false;
                        finalStatus.HashcodeReport = string.Format("Hashes are different!\r\nLocal hash:  {0}\r\nRemote hash: {1}", localCs, remoteCs);
                        finalStatus.State = TransferState.TransferFailed;
                    }
                }
                else
                {
                    // As in Upload, skipping verification counts as a hash success with an empty
                    // report.
                    finalStatus.HashcodeResults = true;
                    finalStatus.HashcodeReport = string.Empty;
                } 
            }
            if (progressRpt != null)
            {
                progressRpt.Report(finalStatus);
            }
            return finalStatus;
        }

        public async Task<TransferStatus> Download(IAsyncTransferAgent transferAgent, 
                                                   string localFile, 
                                                   string remoteFile, 
                                                   IProgress<TransferStatus> progressRpt, 
                                                   CancellationToken cancelToken)
        {
            // Defaults: verify, overwrite, offset 0 and 5 retries, with the caller's token.
            return await Download(transferAgent, localFile, remoteFile, true, true, 0, 5, progressRpt, cancelToken);
        }

        public async Task<TransferStatus> Download(IAsyncTransferAgent transferAgent, 
                                                   string localFile, 
                                                   string remoteFile, 
                                                   IProgress<TransferStatus> progressRpt)
        {
            // Passes CancellationToken.None to the overload above, so only completion or failure
            // ends this download.
            return await Download(transferAgent, localFile, remoteFile, progressRpt, CancellationToken.None);
        }
    }
}
