using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the response type for the GetPath action.
    /// </summary>
    /// <seealso cref="GetPath"/>
    public class GetPathResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the GetPathResponse type.
        /// </summary>
        public GetPathResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the GetPathResponse type passing all arguments.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public GetPathResponse(String requestId)
            : base(requestId)
        {
        }

        /// <summary>
        /// Gets/sets the path.
        /// </summary>
        public String Path { get; set; }
    }
}
