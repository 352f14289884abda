/*
 * Reboot response that adds nothing to Administration.Dto.InvokeProcessResponse; Rpc and
 * Administration resolve through the enclosing RalmeNex namespace, since no using alias is
 * declared.
 */
using System;

namespace RalmeNex.Administration.NcrAtm.Dto
{
    public class RebootAtmResponse : Administration.Dto.InvokeProcessResponse
    {
        public static RebootAtmResponse Create(Rpc.CallContext context)
        {
            return new RebootAtmResponse(context);
        }

        public RebootAtmResponse(Rpc.CallContext context) : base(context) { }

        public RebootAtmResponse() : this((Rpc.CallContext)null) { }

        public RebootAtmResponse(String requestId) : base(requestId) { }
    }
}
