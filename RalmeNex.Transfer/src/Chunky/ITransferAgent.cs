namespace RalmeNex.Transfer.Chunky
{
    /// <summary>
    /// A synchronous client of a file listener, as the workers of ChunkyTransferCoordinator use it.
    /// </summary>
    public interface ITransferAgent
    {
        void AppendChunk(string fileName, byte[] buffer, long offset, bool overwrite);

        byte[] DownloadChunk(string fileName, long offset, int bufferSize);

        FileMetadata GetFileMetadata(string fileName, bool includeChecksum);
    }
}
