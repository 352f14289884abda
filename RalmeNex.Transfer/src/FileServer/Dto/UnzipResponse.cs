/*
 * Returned for an Unzip request; both constructors just forward to the Response base, one passing
 * the request id.
 */
using System;

using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServer.Dto
{
    public class UnzipResponse : Response
    {
        public UnzipResponse()
            : base()
        {
        }
        public UnzipResponse(String requestId)
            : base(requestId)
        {
        }
    }
}
