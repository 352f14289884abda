using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines a response to the ForwardFile action.
    /// </summary>
    /// <seealso cref="ForwardFile"/>
    public class ForwardFileResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the ForwardFileResponse class.
        /// </summary>
        public ForwardFileResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the ForwardFileResponse class.
        /// </summary>
        public ForwardFileResponse(String requestId)
            : base(requestId)
        {
        }

        /// <summary>
        /// Gets/sets the file fragment.
        /// </summary>
        public byte[] Chunk { get; set; }

    }
}
