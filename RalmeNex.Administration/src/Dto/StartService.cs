/*
 * POST-only auditable request carrying the name of a service to start and a timeout, answered by
 * StartServiceResponse.
 */
namespace RalmeNex.Administration.Dto
{
    using RalmeNex.Rpc;
    using ServiceStack.ServiceHost;

    [Route("/startservice", "POST")]
    public class StartService : AuditableRequest, IReturn<StartServiceResponse>
    {
        public string ServiceName { get; set; }

        public int TimeoutSeconds { get; set; }
    }
}
