using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines a response for the DeleteFile action.
    /// </summary>
    /// <seealso cref="DeleteFile"/>
    public class DeleteFileResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the DeleteFileResponse type.
        /// </summary>
        public DeleteFileResponse() : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the DeleteFileResponse type passing all arguments.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public DeleteFileResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
