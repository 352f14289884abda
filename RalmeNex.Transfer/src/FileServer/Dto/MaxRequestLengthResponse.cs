using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the response type for the MaxRequestLength action.
    /// </summary>
    /// <seealso cref="MaxRequestLength"/>
    public class MaxRequestLengthResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the MaxRequestLengthResponse type.
        /// </summary>
        public MaxRequestLengthResponse()
            : base()
        {
        }

        /// <summary>
        /// Instantiates a new instance of the MaxRequestLengthResponse type passing all arguments.
        /// </summary>
        public MaxRequestLengthResponse(String requestId)
            : base(requestId)
        {
        }

        /// <summary>
        /// Gets/sets the max request length.
        /// </summary>
        public Int64 MaxRequestLength
        {
            // A size in bytes, returned for the MaxRequestLength request.
            get;
            set;
        }
    }
}
