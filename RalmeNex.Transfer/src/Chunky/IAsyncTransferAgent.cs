using System.Collections.Generic;
using System.Threading.Tasks;

using RalmeNex.Transfer.FileServer;
using RalmeNex.Transfer.FileServer.Dto;

namespace RalmeNex.Transfer.Chunky
{
    /// <summary>
    /// A client of a file listener, as ChunkyTransferTaskCoordinator drives it.
    /// </summary>
    public interface IAsyncTransferAgent
    {
        Task AppendChunkAsync(string fileName, byte[] buffer, long offset, bool overwrite, ChunkStates state, long length);

        Task<bool> DeleteFileAsync(string fileName);

        Task<byte[]> DownloadChunkAsync(string fileName, long offset, int bufferSize);

        Task<RalmeNex.Transfer.FileMetadata> GetFileMetadataAsync(string fileName, bool includeChecksum);

        Task<long> GetMaxRequestLengthAsync();
    }

    /// <summary>
    /// A listener client whose requests carry an audit context and action id, and that can ask for
    /// a file set and report completed transfers.
    /// </summary>
    public interface IAuditingAsyncTransferAgent : IAsyncTransferAgent
    {
        string Context { get; set; }

        string ActionId { get; set; }

        Task<List<RalmeNex.Transfer.FileMetadata>> GetFileSetAsync(FileSetBuilderConfig config, TransferContext transferContext);

        Task<bool> TransferCompleteAsync(List<string> files);
    }
}
