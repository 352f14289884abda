using System;

using ServiceStack.ServiceHost;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object to provide required data to copy files on the file server.
    /// </summary>
    [Route("/copyfile", "POST")]
    public class CopyFile : ReturnableRequest<CopyFileResponse>
    {
        /// <summary>
        /// Gets/sets the path to the file to copy.
        /// </summary>
        public String FilePath { get; set; }
        /// <summary>
        /// Gets/sets the path to the copy of the file.
        /// </summary>
        public String CopyPath { get; set; }
        /// <summary>
        /// Gets/sets the overwrite parameter indicating that an existing copy of the file is replaced
        /// by an identically named file.
        /// </summary>
        /// <remarks>
        /// The default value of <b>false</b> causes the server to throw an error in the event the copy exists already.
        /// </remarks>
        public Boolean Overwrite { get; set; }
    }
}
