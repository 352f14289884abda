/*
 * Declares the ServiceStack request types for the ATM plugin's endpoints. Each one inherits
 * AuditableRequest and binds its response type through IReturn, so typed clients such as
 * JsonServiceClient know what to deserialize. Most carry no fields. NotifyAptraEvent is the one
 * the agent posts, and it carries the agent's local ID together with the event.
 */
using RalmeNex.Rpc;

namespace RalmeNex.Administration.NcrAtm.Dto
{
    // provided by atmcgiservice.dll; we stub it out here, purely for discovery purposes

    [ServiceStack.ServiceHost.Route("/ncr-softwareversioninfo", "GET,POST")]
    public class SoftwareVersionInfo : AuditableRequest, ServiceStack.ServiceHost.IReturn<SoftwareVersionInfoResponse> { }

    [ServiceStack.ServiceHost.Route("/ncr-reboot", "GET,POST")]
    public class RebootAtm : AuditableRequest, ServiceStack.ServiceHost.IReturn<RebootAtmResponse> { }

    [ServiceStack.ServiceHost.Route("/ncr-querywmi", "GET,POST")]
    public class QueryWmi : AuditableRequest, ServiceStack.ServiceHost.IReturn<QueryWmiResponse> { }

    /// <summary>
    /// This route accepts only POST, while the others also accept GET.
    /// </summary>
    [ServiceStack.ServiceHost.Route("/ncr-notifyaptraevent", "POST")]
    public class NotifyAptraEvent : AuditableRequest, ServiceStack.ServiceHost.IReturn<NotifyAptraEventResponse>
    {
        /// <summary>
        /// The agent fills this from its configured IAdministrationIdResolver so that the master
        /// knows which ATM sent the event.
        /// </summary>
        public string AgentLocalId { get; set; }
        public AptraEvent Event { get; set; }
    }

    [ServiceStack.ServiceHost.Route("/ncr-lockatm", "POST,GET")]
    public class LockAtm : AuditableRequest, ServiceStack.ServiceHost.IReturn<LockAtmResponse> { }

    [ServiceStack.ServiceHost.Route("/ncr-unlockatm", "POST,GET")]
    public class UnlockAtm : AuditableRequest, ServiceStack.ServiceHost.IReturn<UnlockAtmResponse> { }
}
