/*
 * Request with no fields of its own, accepted by GET or POST, whose reply is an
 * AdministrationServicePerfStatsResponse.
 */
namespace RalmeNex.Administration.Dto
{
    using RalmeNex.Rpc;
    using ServiceStack.ServiceHost;

    [Route("/adminsitrationserviceperfstats", "GET,POST")]
    public class AdministrationServicePerfStats : AuditableRequest, IReturn<AdministrationServicePerfStatsResponse>
    {
    }
}
