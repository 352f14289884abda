/*
 * POST-only request; AppHostHandle.Start refuses to start unless this exact type is found.
 */
using RalmeNex.Rpc;
using ServiceStack.ServiceHost;

namespace RalmeNex.Administration.Dto
{
    [Route("/cycleadministrationhost", "POST")]
    public class CycleAdministrationHost : AuditableRequest, IReturn<CycleAdministrationHostResponse>
    {
    }
}
