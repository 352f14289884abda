/*
 * Request carrying a file name, arguments and credentials, typed to return InvokeProcessResponse;
 * it declares no route.
 */
using RalmeNex.Rpc;
using ServiceStack.ServiceHost;

namespace RalmeNex.Administration.Dto
{
    public class InvokeProcess : AuditableRequest, IReturn<InvokeProcessResponse>
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
