using System;
using System.Collections.Generic;

using ServiceStack.ServiceHost;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object that supports transfer completion notification.
    /// </summary>
    [Route("/transfercomplete", "POST")]
    public class TransferComplete : ReturnableRequest<TransferCompleteResponse>
    {
        /// <summary>
        /// Gets/sets the list of completed files.
        /// </summary>
        public List<String> Files { get; set; }
    }
}
