/*
 * Request whose IReturn<T> names the Response type it returns.
 */
using ServiceStack.ServiceHost;

namespace RalmeNex.Web.Services.Common
{
    public class ReturnableRequest<T>
        : AuditableRequest, IReturn<T>
        where T : Response
    {
    }
}
