using System;

using ServiceStack.ServiceHost;

using RalmeNex;
using RalmeNex.Transfer;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines a request to retrieve file fragments for transfer back to the client application.
    /// </summary>
    [Route("/forwardfile", "POST")]
    public class ForwardFile : ReturnableRequest<ForwardFileResponse>
    {
        /// <summary>
        /// Gets/sets the filesystem path where the fragmented file, local to the server, resides.
        /// </summary>
        public String FilePath { get; set; }

        /// <summary>
        /// Gets/sets the offset that specifies the beginning of the fragment.
        /// </summary>
        public long Offset { get; set; }

        /// <summary>
        /// Gets/sets the file fragment size.
        /// </summary>
        public long ChunkSize { get; set; }
    }
}
