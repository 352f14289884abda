using System;
using System.IO;

namespace RalmeNex.Transfer
{
    /// <summary>
    /// The stages of one file transfer.
    /// </summary>
    public enum TransferState
    {
        Pending,
        CheckingFileHash,
        Transferring,
        Transferred,
        TransferFailed,
        Canceled
    }

    /// <summary>
    /// The state of one file transfer: the file it starts from (Source), where it goes
    /// (Destination), its progress and the result of the hash check.
    /// </summary>
    public class TransferStatus
    {
        /// <summary>
        /// An upload, or a file received by the listener: the source is the local file.
        /// </summary>
        public TransferStatus(FileInfo file, String remoteName)
            : this(file, remoteName, TransferState.Pending)
        {
        }

        public TransferStatus(FileInfo file, String remoteName, TransferState state)
        {
            Source = new FileMetadata(file);
            Destination = remoteName;
            State = state;
        }

        /// <summary>
        /// A download: the source is the remote file.
        /// </summary>
        public TransferStatus(FileMetadata remote, String localFile, Boolean isDownload, Boolean overwrite)
        {
            Source = remote;
            Destination = localFile;
            IsDownload = isDownload;
            ShouldOverwrite = overwrite;
            State = TransferState.Pending;
        }

        public FileMetadata Source { get; set; }

        public String Destination { get; set; }

        public TransferState State { get; set; }

        public String Message { get; set; }

        public Int64 BytesTransferred { get; set; }

        public Boolean IsDownload { get; set; }

        public Boolean ShouldOverwrite { get; set; }

        public Boolean HashcodeResults { get; set; }

        public String HashcodeReport { get; set; }

        public override string ToString()
        {
            return String.Format("{0}: [{1}] {2} [{3}], {4} bytes {5}", State, Source == null ? null : Source.Path,
                IsDownload ? "<-" : "->", Destination, BytesTransferred, Message);
        }
    }
}
