// Stand-in for ServiceStack v3 (written from this repository's callers): the host contracts and
// host classes of ServiceStack.WebHost.Endpoints.
using System.Collections.Generic;
using System.Reflection;
using ServiceStack.ServiceHost;
using ServiceStack.WebHost.Endpoints.Support;

namespace ServiceStack.WebHost.Endpoints
{
    public interface IAppHost
    {
        EndpointHostConfig Config { get; }

        /// <summary>The body formats: JSON and protobuf (application/x-protobuf) to begin with.</summary>
        IContentTypeFilter ContentTypeFilters { get; }
    }

    /// <summary>Added to a host's Plugins; registered by Init, after Configure.</summary>
    public interface IPlugin
    {
        void Register(IAppHost appHost);
    }

    public class EndpointHostConfig
    {
        public EndpointHostConfig()
        {
            GlobalResponseHeaders = new Dictionary<string, string>();
        }

        /// <summary>Headers added to every response.</summary>
        public Dictionary<string, string> GlobalResponseHeaders { get; set; }

        /// <summary>A path prefix under which the services are served ("api" serves /api/...).</summary>
        public string ServiceStackHandlerFactoryPath { get; set; }

        /// <summary>Runs a request DTO's service in process (set by the host).</summary>
        public IServiceController ServiceController { get; internal set; }
    }

    /// <summary>
    /// The ASP.NET host, which this stand-in does not carry: no instance of it exists, so
    /// Instance stays null (the HttpListener hosts below are no AppHostBase).
    /// </summary>
    public abstract class AppHostBase
    {
        public static AppHostBase Instance { get; protected set; }

        public Funq.Container Container { get; private set; }
    }

    /// <summary>A self-hosted HTTP host on System.Net.HttpListener.</summary>
    public abstract class AppHostHttpListenerBase : HttpListenerBase
    {
        protected AppHostHttpListenerBase()
        {
        }

        protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices)
        {
        }
    }

    /// <summary>
    /// A self-hosted HTTP host that runs its requests on pool threads, at most poolSize at a time,
    /// so that long requests do not hold up the listener.
    /// </summary>
    public abstract class AppHostHttpListenerLongRunningBase : AppHostHttpListenerBase
    {
        protected AppHostHttpListenerLongRunningBase(int poolSize = 500)
        {
            PoolSize = poolSize;
        }

        protected AppHostHttpListenerLongRunningBase(string serviceName, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices)
        {
        }
    }
}
