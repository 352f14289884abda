using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the response type for the TransferComplete action.
    /// </summary>
    /// <seealso cref="TransferComplete"/>
    public class TransferCompleteResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the TransferCompleteResponse type.
        /// </summary>
        public TransferCompleteResponse() : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the TransferCompleteResponse type passing all arguments.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public TransferCompleteResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
