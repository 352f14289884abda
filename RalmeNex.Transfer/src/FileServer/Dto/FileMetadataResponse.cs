using System;
using System.IO;

using RalmeNex;
using RalmeNex.Transfer;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the response type for the FileMetadata action.
    /// </summary>
    /// <seealso cref="FileMetadata"/>
    public class FileMetadataResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the FileMetadataResponse type.
        /// </summary>
        public FileMetadataResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the FileMetadataResponse type passing all arguments.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="fi">The FileInfo object for the server file.</param>
        public FileMetadataResponse(String requestId, FileInfo fi)
            : this(requestId, fi, null)
        {
        }
        /// <summary>
        /// Instantiates a new instance of the FileMetadataResponse type passing all arguments.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="fi">The FileInfo object for the server file.</param>
        /// <param name="checksum">The file checksum.</param>
        public FileMetadataResponse(String requestId, FileInfo fi, String checksum)
            : base(requestId)
        {
            // The two-argument constructor reaches this with a null checksum.
            Metadata = new RalmeNex.Transfer.FileMetadata(fi, checksum);
        }

        /// <summary>
        /// Gets/sets the metadata.
        /// </summary>
        public RalmeNex.Transfer.FileMetadata Metadata { get; set; }
    }
}
