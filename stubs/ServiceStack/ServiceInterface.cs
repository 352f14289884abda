// Stand-in for ServiceStack v3 (written from this repository's callers): ServiceStack.ServiceInterface,
// the base of the services, the request filter attributes and the per-client sessions.
using System;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Support;

namespace ServiceStack.ServiceInterface
{
    public interface IServiceBase : IResolver
    {
        IRequestContext RequestContext { get; }
    }

    /// <summary>
    /// Base of every service. The host finds its public Get, Post, Put, Delete and Any methods,
    /// each taking one request DTO, and creates one instance per request, with its public
    /// settable properties autowired from the host's container.
    /// </summary>
    public class Service : IServiceBase
    {
        internal HttpListenerBase Host { get; set; }

        public IRequestContext RequestContext { get; set; }

        public virtual IHttpRequest Request
        {
            get { return RequestContext == null ? null : RequestContext.Get<IHttpRequest>(); }
        }

        public virtual IHttpResponse Response
        {
            get { return RequestContext == null ? null : RequestContext.Get<IHttpResponse>(); }
        }

        public virtual IAppHost GetAppHost()
        {
            return Host;
        }

        public virtual T TryResolve<T>()
        {
            return Host == null ? default(T) : Host.Container.TryResolve<T>();
        }
    }

    /// <summary>The HTTP methods a filter applies to.</summary>
    [Flags]
    public enum ApplyTo
    {
        All = -1,
    }

    /// <summary>
    /// A filter put on a service class or an action. The host runs them before the action, lowest
    /// Priority first, and stops once one of them ends the response.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public abstract class RequestFilterAttribute : Attribute
    {
        protected RequestFilterAttribute()
            : this(ApplyTo.All)
        {
        }

        protected RequestFilterAttribute(ApplyTo applyTo)
        {
            // All is the only value there is: a filter applies to every method.
        }

        public int Priority { get; set; }

        public abstract void Execute(IHttpRequest req, IHttpResponse res, object requestDto);
    }

    /// <summary>
    /// Lets a client pick the view template of an HTML answer; this host answers in JSON or
    /// protobuf only, so it changes nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ClientCanSwapTemplatesAttribute : Attribute
    {
    }

    public static class ServiceExtensions
    {
        internal const string SessionCookie = "ss-id";
        private const string SessionItem = "__session";

        /// <summary>
        /// The client's session, named by its ss-id cookie (a new client gets a new one), from the
        /// host's ICacheClient; never null.
        /// </summary>
        public static IAuthSession GetSession(this IHttpRequest httpReq, bool reload = false)
        {
            object cached;
            if (!reload && httpReq.Items.TryGetValue(SessionItem, out cached))
                return (IAuthSession)cached;

            var request = (ListenerRequest)httpReq;
            IAuthSession session = request.Host.Cache.Get<IAuthSession>(sessionKey(request.SessionId))
                ?? new AuthUserSession { Id = request.SessionId, CreatedAt = DateTime.UtcNow };
            httpReq.Items[SessionItem] = session;
            return session;
        }

        public static void SaveSession(this IHttpRequest httpReq, IAuthSession session, TimeSpan expiresIn)
        {
            ((ListenerRequest)httpReq).Host.Cache.Set(sessionKey(session.Id), session, expiresIn);
            httpReq.Items[SessionItem] = session;
        }

        private static string sessionKey(string id)
        {
            return "urn:iauthsession:" + id;
        }
    }
}
