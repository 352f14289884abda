using System;

using ServiceStack.ServiceHost;

using RalmeNex;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object to append fragmented files to the server.
    /// </summary>
    [Route("/appendtofile", "POST")]
    public class AppendToFile : ReturnableRequest<AppendToFileResponse>
    {
        /// <summary>
        /// Gets/sets the file path on the server where the fragement is to be appended.
        /// </summary>
        public String FilePath { get; set; }

        /// <summary>
        /// Gets/sets the offset within the file where the fragement is to be appended.
        /// </summary>
        public long Offset { get; set; }

        /// <summary>
        /// Gets/sets the bytes of the file fragment that is appended to the file.
        /// </summary>
        public byte[] Chunk { get; set; }

        /// <summary>
        /// Gets/sets a value indicating whether or not to overwrite an existing file with the same path/name as the appended file.
        /// </summary>
        public bool Overwrite { get; set; }

        /// <summary>
        /// Gets/sets the chunk state indicating where the chunk fits into the transfer process.
        /// </summary>
        public ChunkStates ChunkState { get; set; }

        /// <summary>
        /// Gets/sets the raw stream length for the file to be appended.
        /// </summary>
        public Int64 Length { get; set; }
    }
}
