using System.Collections.Generic;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Get a list of files from the server.
    /// </summary>
    public class GetFileListResponse : RalmeNex.Web.Services.Common.Response
    {
        /// <summary>
        /// Start with the request ID, since that's baked into the REST API.
        /// </summary>
        /// <param name="requestId"></param>
        public GetFileListResponse(string requestId) : base(requestId)
        { }

        /// <summary>
        /// Subdirectories found in the file server's root directory (or below).
        /// </summary>
        public List<string> Directories { get; set; }

        /// <summary>
        /// Files found.  Extraneous .READY files are filtered out.
        /// </summary>
        public List<RalmeNex.Transfer.FileMetadata> Files { get; set; }

    } // end class GetFileListResponse
}
