// Stand-in for ServiceStack v3 (written from this repository's callers): the self-hosted HTTP host
// (ServiceStack.WebHost.Endpoints.Support.HttpListenerBase) on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Web;
using log4net;
using ServiceStack.CacheAccess;
using ServiceStack.CacheAccess.Providers;
using ServiceStack.Service;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;

namespace ServiceStack.WebHost.Endpoints.Support
{
    /// <summary>
    /// Serves the Service classes found in the assemblies given to the constructor. A request
    /// reaches a request DTO through one of its [Route] paths, or through
    /// /{format}/syncreply/{DtoName} (the DTO's name or full name; format json or x-protobuf).
    /// The body is read by its content type (JSON, protobuf, form or multipart), then the query
    /// string and the path variables are set on the DTO. The global request filters and the
    /// filter attributes run next, then the action (Get, Post, Put or Delete by verb, else Any),
    /// then the global response filters. The answer goes out in the format of the syncreply
    /// path, of ?format=, of the Accept header, or of the request, JSON by default; an exception
    /// becomes the response DTO with its ResponseStatus filled, and a 4xx/5xx status.
    /// </summary>
    public abstract class HttpListenerBase : IAppHost
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(HttpListenerBase));

        private readonly Assembly[] _assembliesWithServices;
        private readonly ServiceController _controller;
        private readonly ContentTypes _contentTypes = new ContentTypes();
        private readonly MemoryCacheClient _defaultCache = new MemoryCacheClient();
        private HttpListener _listener;
        private SemaphoreSlim _pool;

        protected HttpListenerBase()
            : this(null)
        {
        }

        protected HttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            _assembliesWithServices = assembliesWithServices ?? new Assembly[0];
            _controller = new ServiceController(this);
            Container = new Funq.Container();
            Plugins = new List<IPlugin>();
            RequestFilters = new List<Action<IHttpRequest, IHttpResponse, object>>();
            ResponseFilters = new List<Action<IHttpRequest, IHttpResponse, object>>();
            PoolSize = 500;
            SetConfig(new EndpointHostConfig());
        }

        public Funq.Container Container { get; private set; }

        public List<IPlugin> Plugins { get; private set; }

        public List<Action<IHttpRequest, IHttpResponse, object>> RequestFilters { get; private set; }

        public List<Action<IHttpRequest, IHttpResponse, object>> ResponseFilters { get; private set; }

        public EndpointHostConfig Config { get; private set; }

        public IContentTypeFilter ContentTypeFilters
        {
            get { return _contentTypes; }
        }

        internal int PoolSize { get; set; }

        /// <summary>The container's ICacheClient, else the host's own memory cache.</summary>
        internal ICacheClient Cache
        {
            get { return Container.TryResolve<ICacheClient>() ?? _defaultCache; }
        }

        public abstract void Configure(Funq.Container container);

        /// <summary>Finds the services, runs Configure, then registers the plug-ins.</summary>
        public void Init()
        {
            _controller.Register(_assembliesWithServices);
            Configure(Container);
            foreach (IPlugin plugin in Plugins.ToArray())
            {
                plugin.Register(this);
            }
        }

        public void SetConfig(EndpointHostConfig config)
        {
            config.ServiceController = _controller;
            Config = config;
        }

        /// <summary>Listens on urlBase, e.g. http://127.0.0.1:8080/ or http://+:8080/.</summary>
        public virtual void Start(string urlBase)
        {
            _pool = new SemaphoreSlim(PoolSize);
            _listener = new HttpListener();
            _listener.Prefixes.Add(urlBase.EndsWith("/") ? urlBase : urlBase + "/");
            _listener.Start();
            var thread = new Thread(listen) { IsBackground = true, Name = GetType().Name };
            thread.Start(Tuple.Create(_listener, _pool));
        }

        public virtual void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener != null)
            {
                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (Exception ex)
                {
                    _log.Warn("Stopping the listener failed.", ex);
                }
            }
        }

        private void listen(object state)
        {
            var started = (Tuple<HttpListener, SemaphoreSlim>)state;
            HttpListener listener = started.Item1;
            SemaphoreSlim pool = started.Item2;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex)
                {
                    if (listener.IsListening)
                        _log.Error("The listener failed to take a request.", ex);
                    break;
                }
                pool.Wait();
                ThreadPool.QueueUserWorkItem(c =>
                {
                    try
                    {
                        ProcessRequest((HttpListenerContext)c);
                    }
                    finally
                    {
                        pool.Release();
                    }
                }, context);
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            var res = new ListenerResponse(context.Response);
            ListenerRequest req = null;
            Operation operation = null;
            MethodInfo action = null;
            string contentType = ContentTypes.Json;
            try
            {
                foreach (KeyValuePair<string, string> header in Config.GlobalResponseHeaders)
                {
                    res.AddHeader(header.Key, header.Value);
                }
                req = new ListenerRequest(context, this, res);
                if (req.HttpMethod == "OPTIONS")
                {
                    res.End();
                    return;
                }

                string format;
                Dictionary<string, string> pathVariables;
                operation = _controller.Match(req, pathSegments(context.Request.Url), out format, out pathVariables);
                contentType = responseContentType(req, format);
                if (operation == null)
                {
                    res.StatusCode = 404;
                    res.End();
                    return;
                }
                action = operation.GetAction(req.HttpMethod);
                if (action == null)
                    throw new NotImplementedException(string.Format("No {0} or Any action takes a {1}.", req.HttpMethod, operation.RequestType.Name));

                object dto = bind(req, operation.RequestType, pathVariables);
                var requestContext = new RequestContext(req, res, req.HttpMethod);

                foreach (Action<IHttpRequest, IHttpResponse, object> filter in RequestFilters.ToArray())
                {
                    filter(req, res, dto);
                    if (res.IsClosed)
                        return;
                }
                foreach (RequestFilterAttribute attribute in operation.GetFilterAttributes(action))
                {
                    Container.AutoWire(attribute);
                    attribute.Execute(req, res, dto);
                    if (res.IsClosed)
                        return;
                }

                object result = _controller.Execute(dto, requestContext, operation, action);
                if (res.IsClosed)
                    return;

                // This stub runs no ResponseFilterAttribute here, unlike ServiceStack, which runs
                // them after the global response filters.
                foreach (Action<IHttpRequest, IHttpResponse, object> filter in ResponseFilters.ToArray())
                {
                    filter(req, res, result);
                    if (res.IsClosed)
                        return;
                }
                writeResult(requestContext, res, result, contentType);
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Request {0} failed.", context.Request.Url), ex);
                if (!res.IsClosed)
                    writeError(new RequestContext(req, res, req == null ? null : req.HttpMethod), res, ex, operation, action, contentType);
            }
            finally
            {
                res.End();
            }
        }

        /// <summary>The path's segments, unescaped, without the ServiceStackHandlerFactoryPath prefix.</summary>
        private string[] pathSegments(System.Uri url)
        {
            string[] segments = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(System.Uri.UnescapeDataString).ToArray();
            string[] prefix = (Config.ServiceStackHandlerFactoryPath ?? string.Empty)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < prefix.Length; i++)
            {
                if (i >= segments.Length || !string.Equals(segments[i], prefix[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return segments.Skip(prefix.Length).ToArray();
        }

        private string responseContentType(ListenerRequest req, string format)
        {
            if (format == null)
                format = req.QueryString["format"];
            if (format != null)
                return _contentTypes.ForFormat(format) ?? ContentTypes.Json;
            string accept = req.Headers["Accept"];
            if (accept != null)
            {
                foreach (string type in accept.Split(',').Select(ContentTypes.BaseType))
                {
                    if (_contentTypes.CanRead(type))
                        return type;
                }
            }
            string requestType = ContentTypes.BaseType(req.ContentType);
            return _contentTypes.CanRead(requestType) ? requestType : ContentTypes.Json;
        }

        private object bind(ListenerRequest req, Type requestType, Dictionary<string, string> pathVariables)
        {
            try
            {
                object dto = null;
                var fields = new NameValueCollection();
                string contentType = ContentTypes.BaseType(req.ContentType);
                if (req.Body.Length > 0)
                {
                    if (_contentTypes.CanRead(contentType))
                        dto = _contentTypes.Deserialize(contentType, requestType, new MemoryStream(req.Body, false));
                    else if (contentType == "application/x-www-form-urlencoded")
                        fields = HttpUtility.ParseQueryString(req.GetRawBody());
                    else if (contentType == "multipart/form-data")
                        req.Files = Multipart.Parse(req.Body, req.ContentType, fields);
                }
                if (dto == null)
                    dto = Operation.CreateInstance(requestType);
                populate(dto, fields);
                populate(dto, req.QueryString);
                foreach (KeyValuePair<string, string> variable in pathVariables)
                {
                    populate(dto, variable.Key, variable.Value);
                }
                return dto;
            }
            catch (Exception ex)
            {
                throw new SerializationException(string.Format("Unable to bind the request to {0}: {1}", requestType.Name, ex.Message), ex);
            }
        }

        private static void populate(object dto, NameValueCollection values)
        {
            foreach (string key in values.AllKeys)
            {
                if (key != null && !string.Equals(key, "format", StringComparison.OrdinalIgnoreCase))
                    populate(dto, key, values[key]);
            }
        }

        private static void populate(object dto, string name, string value)
        {
            PropertyInfo property = dto.GetType().GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || property.GetSetMethod() == null)
                return;
            object converted = property.PropertyType == typeof(string)
                ? value
                : ServiceStack.Text.TypeSerializer.DeserializeFromString(value, property.PropertyType);
            property.SetValue(dto, converted, null);
        }

        private void writeResult(RequestContext requestContext, ListenerResponse res, object result, string contentType)
        {
            var hasOptions = result as IHasOptions;
            bool typeSet = false;
            if (hasOptions != null && hasOptions.Options != null)
            {
                foreach (KeyValuePair<string, string> option in hasOptions.Options)
                {
                    res.AddHeader(option.Key, option.Value);
                    typeSet |= string.Equals(option.Key, "Content-Type", StringComparison.OrdinalIgnoreCase);
                }
            }
            var streamWriter = result as IStreamWriter;
            if (streamWriter != null)
            {
                streamWriter.WriteTo(res.OutputStream);
                return;
            }
            if (result == null)
            {
                res.StatusCode = 204;
                return;
            }
            if (!typeSet)
                res.AddHeader("Content-Type", contentType);
            var buffer = new MemoryStream();
            _contentTypes.Serialize(contentType, requestContext, result, buffer);
            res.Write(buffer);
        }

        private void writeError(RequestContext requestContext, ListenerResponse res, Exception ex, Operation operation, MethodInfo action, string contentType)
        {
            try
            {
                res.StatusCode = statusCode(ex);
                // This stub always sends the stack trace to the client; ServiceStack fills it only
                // when Config.DebugMode is on.
                var status = new ResponseStatus(ex.GetType().Name, ex.Message) { StackTrace = ex.StackTrace };
                object dto = Operation.CreateErrorResponse(operation, action, status);
                var buffer = new MemoryStream();
                _contentTypes.Serialize(contentType, requestContext, dto, buffer);
                res.AddHeader("Content-Type", contentType);
                res.Write(buffer);
            }
            catch (Exception writeFailure)
            {
                _log.Error("Unable to write the error response.", writeFailure);
            }
        }

        private static int statusCode(Exception ex)
        {
            var httpException = ex as HttpException;
            if (httpException != null)
                return httpException.GetHttpCode();
            if (ex is UnauthorizedAccessException)
                return 401;
            if (ex is NotImplementedException)
                return 405;
            if (ex is ArgumentException || ex is SerializationException)
                return 400;
            return 500;
        }
    }
}
