using RalmeNex.Web.Services.Common;

using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object to retrieve the size, in bytes, of the largest file transfer request that can be initiated between peers.
    /// </summary>
    [Route("/maxrequestlength", "POST,GET")]
    public class MaxRequestLength : ReturnableRequest<MaxRequestLengthResponse>
    {
    }
}
