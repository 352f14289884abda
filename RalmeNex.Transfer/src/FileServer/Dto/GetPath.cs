using System;

using RalmeNex.Web.Services.Common;

using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object to request the server determine a reachable partition path for the requested operation.
    /// </summary>
    [Route("/getpath", "POST")]
    public class GetPath : ReturnableRequest<GetPathResponse>
    {
        /// <summary>
        /// Gets/sets the path context that indicates whether or not the path request is for a source or destination path.
        /// </summary>
        public String PathContext { get; set; }
    }
}
