using System;

using ServiceStack.ServiceHost;

using RalmeNex;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object that supports wire serialization for file system path
    /// availability on the server.
    /// </summary>
    [Route("/ensurepathexists", "POST")]
    public class EnsurePathExists : ReturnableRequest<EnsurePathExistsResponse>
    {
        /// <summary>
        /// Gets/sets the path requested to be made available on the filesystem.
        /// </summary>
        public String Path { get; set; }
    }
}
