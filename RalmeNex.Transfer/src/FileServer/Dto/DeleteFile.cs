using System;

using ServiceStack.ServiceHost;

using RalmeNex;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object that supports wire serialization for remove file requests.
    /// </summary>
    [Route("/deletefile", "POST,DELETE")]
    public class DeleteFile : ReturnableRequest<DeleteFileResponse>
    {
        /// <summary>
        /// Gets/sets the file path to delete.
        /// </summary>
        public String FilePath { get; set; }
    }
}
