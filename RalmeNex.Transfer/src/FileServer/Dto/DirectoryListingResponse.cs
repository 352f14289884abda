using System;

using RalmeNex;
using RalmeNex.Transfer;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the response object type for the DirectoryListing action.
    /// </summary>
    public class DirectoryListingResponse : Response
    {
        /// <summary>
        /// Instantiates a new instance of the DirectoryListingResponse type.
        /// </summary>
        public DirectoryListingResponse()
            : base()
        {
        }
        /// <summary>
        /// Instantiates a new instance of the DirectoryListingResponse type passing all arguments.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        public DirectoryListingResponse(String requestId)
            : base(requestId)
        {
        }
        /// <summary>
        /// Gets/sets the depth for the directory listing.
        /// </summary>
        public Int32 Depth { get; set; }
        /// <summary>
        /// Gets/sets the directory listing.
        /// </summary>
        public DirectoryMetadata Listing { get; set; }
    }
}
