using System;

using ServiceStack.ServiceHost;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the action response type for the CopyFile action.
    /// </summary>
    /// <seealso cref="CopyFile"/>
    public class CopyFileResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of CopyFileResponse.
        /// </summary>
        public CopyFileResponse()
            : this((string)null)
        {
        }

        /// <summary>
        /// Instantiates a new instance of CopyFileResponse.
        /// </summary>
        public CopyFileResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
