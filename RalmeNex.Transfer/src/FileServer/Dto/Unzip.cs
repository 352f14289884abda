using System;

using RalmeNex.Web.Services.Common;
using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object required by the Unzip action.
    /// </summary>
    [Route("/unzip", "POST")]
    public class Unzip : ReturnableRequest<UnzipResponse>
    {
        /// <summary>
        /// Gets/sets the path to the compressed archive file.
        /// </summary>
        public String ArchivePath { get; set; }
        /// <summary>
        /// Gets/sets the path to the directory where the archived files will be extracted.
        /// </summary>
        public String ExtractionPath { get; set; }
    }
}
