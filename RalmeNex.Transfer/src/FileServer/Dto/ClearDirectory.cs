using System;

using RalmeNex.Web.Services.Common;

using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object to remove artifacts from a remote directory.
    /// </summary>
    public class ClearDirectory : ReturnableRequest<ClearDirectoryResponse>
    {

        /// <summary>
        /// Gets/sets the path on the server to clear.
        /// </summary>
        public String Path { get; set; }

        /// <summary>
        /// Gets/sets the boolean value that indicates whether or not subdirectory information is also removed from the server.
        /// </summary>
        public Boolean IncludeSubdirectories { get; set; }
    }
}
