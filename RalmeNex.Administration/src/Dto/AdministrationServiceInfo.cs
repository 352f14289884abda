/*
 * Request DTO served at /administrationserviceinfo through GET or POST, returning
 * AdministrationServiceInfoResponse.
 */
using RalmeNex.Rpc;
using ServiceStack.ServiceHost;

namespace RalmeNex.Administration.Dto {

    [Route("/administrationserviceinfo", "GET,POST")]
    public class AdministrationServiceInfo : AuditableRequest, IReturn<AdministrationServiceInfoResponse> {
    }
}
