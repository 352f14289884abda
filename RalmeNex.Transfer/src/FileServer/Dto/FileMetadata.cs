using System;

using RalmeNex.Web.Services.Common;
using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object required by the FileMetadata action.
    /// </summary>
    [Route("/filemetadata", "POST")]
    public class FileMetadata : ReturnableRequest<FileMetadataResponse>
    {
        /// <summary>
        /// Gets/sets the path on the server to collect metadata.
        /// </summary>
        public String FilePath { get; set; }

        /// <summary>
        /// Gets/sets an indicator to include the checksum for the specified path.
        /// </summary>
        public Boolean IncludeChecksum { get; set; }
    }
}
