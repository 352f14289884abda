// Stand-in for ServiceStack v3 (written from this repository's callers): the ServiceStack.ServiceHost
// contracts that the services, DTOs, filters and plug-ins of this repository name.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace ServiceStack.ServiceHost
{
    /// <summary>
    /// Marks a request DTO with the response type its service returns.
    /// </summary>
    public interface IReturn<T>
    {
    }

    /// <summary>
    /// A REST path for a request DTO; verbs is a comma separated list ("GET,POST"), or "ANY".
    /// A path may hold {Name} variables, bound to the DTO's properties of that name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; set; }

        public string Verbs { get; set; }
    }

    public interface IHttpRequest
    {
        /// <summary>The host's own request object (an HttpListenerRequest here).</summary>
        object OriginalRequest { get; }
        string AbsoluteUri { get; }
        string RemoteIp { get; }
        string UserHostAddress { get; }
        NameValueCollection Headers { get; }
        IDictionary<string, Cookie> Cookies { get; }
        Dictionary<string, object> Items { get; }
        /// <summary>The files of a multipart/form-data body.</summary>
        IFile[] Files { get; }
        string GetRawBody();
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
        Stream OutputStream { get; }
        void AddHeader(string name, string value);
        /// <summary>Closes the response; nothing more is written to it.</summary>
        void End();
    }

    public interface IFile
    {
        Stream InputStream { get; }
    }

    /// <summary>A response whose options are sent as HTTP headers.</summary>
    public interface IHasOptions
    {
        IDictionary<string, string> Options { get; }
    }

    public interface IRequestContext
    {
        /// <summary>Gives the request's IHttpRequest or IHttpResponse.</summary>
        T Get<T>() where T : class;
        string GetHeader(string headerName);
    }

    public interface IResolver
    {
        T TryResolve<T>();
    }

    public interface IServiceController
    {
        /// <summary>Runs the service action of the request DTO in process and returns its result.</summary>
        object Execute(object request, IRequestContext requestContext);
    }

    /// <summary>
    /// The body formats of a host, by content type; a plug-in may register (or replace) one.
    /// </summary>
    public interface IContentTypeFilter
    {
        void Register(string contentType, Action<IRequestContext, object, Stream> streamSerializer, Func<Type, Stream, object> streamDeserializer);
    }

    /// <summary>A request logger; this host calls none of its members.</summary>
    public interface IRequestLogger
    {
    }
}
