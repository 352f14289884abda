using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the response type for zip operations.
    /// </summary>
    /// <seealso cref="Zip"/>
    public class ZipResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of ZipResponse.
        /// </summary>
        public ZipResponse()
            : base()
        {
        }

        /// <summary>
        /// Instantiates a new instance of ZipReponse.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public ZipResponse(String requestId)
            : base(requestId)
        {
        }

        /// <summary>
        /// Gets/sets the size of the compressed archive, in bytes.
        /// </summary>
        public long ArchiveSize { get; set; }
    }
}
