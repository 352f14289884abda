using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the response for the AppendToFile action.
    /// </summary>
    /// <seealso cref="AppendToFile"/>
    public class AppendToFileResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the AppendToFileResponse class.
        /// </summary>
        public AppendToFileResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the AppendToFileResponse class.
        /// </summary>
        public AppendToFileResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
