/*
 * Payload-free response to an Aptra event notification; each constructor just hands a call context
 * or request id to Rpc.Response.
 */
using System;

using Rpc = RalmeNex.Rpc;

namespace RalmeNex.Administration.NcrAtm.Dto
{
    public class NotifyAptraEventResponse : Rpc.Response
    {
        public static NotifyAptraEventResponse Create(Rpc.CallContext context)
        {
            return new NotifyAptraEventResponse(context);
        }

        public NotifyAptraEventResponse(Rpc.CallContext context) : base(context) { }

        /// <summary>
        /// The cast picks the context overload; a bare null would be ambiguous with the String
        /// constructor.
        /// </summary>
        public NotifyAptraEventResponse() : this((Rpc.CallContext)null) { }

        public NotifyAptraEventResponse(String requestId) : base(requestId) { }
    }
}
