using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object for the server response to the EnsurePathExists request.
    /// </summary>
    /// <seealso cref="EnsurePathExists"/>
    public class EnsurePathExistsResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the EnsurePathExistsResponse type.
        /// </summary>
        public EnsurePathExistsResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the EnsurePathExistsResponse type.
        /// </summary>
        public EnsurePathExistsResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
