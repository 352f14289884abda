using System;

using RalmeNex.Web.Services.Common;

using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the action to read the directory listing at any arbitrary path on the server.
    /// </summary>
    public class DirectoryListing : ReturnableRequest<DirectoryListingResponse>
    {
        /// <summary>
        /// Gets/sets the server path to retrieve directory info.
        /// </summary>
        public String Path { get; set; }
        /// <summary>
        /// Gets/sets the traversal depth for returning file objects.
        /// </summary>
        /// <remarks>
        /// Start at 0 to return directories/files in the supplied directory. Set to -1 to recursively discover all files.
        /// </remarks>
        public Int32 Depth { get; set; }
        /// <summary>
        /// Gets/sets the file search pattern.
        /// </summary>
        public String FileSearchPattern { get; set; }
        /// <summary>
        /// Gets/sets the directory search pattern.
        /// </summary>
        public String DirSearchPattern { get; set; }
    }
}
