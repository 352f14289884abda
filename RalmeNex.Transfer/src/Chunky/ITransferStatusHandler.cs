using System.Collections.Generic;

namespace RalmeNex.Transfer.Chunky
{
    /// <summary>
    /// Receives the events of file transfers: a transfer started, made progress, or completed, and
    /// a batch of transfers completed.
    /// </summary>
    public interface ITransferStatusHandler
    {
        void ProgressChanged(int progressPercentage, TransferStatus status);

        void TransferComplete(List<TransferStatus> status);

        void TransferStarted(TransferStatus status);

        void FileTransferComplete(TransferStatus status);
    }
}
