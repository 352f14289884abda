using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Represents the response type for the ClearDirectory action.
    /// </summary>
    /// <seealso cref="ClearDirectory"/>
    public class ClearDirectoryResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the ClearDirectoryResponse type.
        /// </summary>
        public ClearDirectoryResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the ClearDirectoryResponse type passing all arguments.
        /// </summary>
        public ClearDirectoryResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
