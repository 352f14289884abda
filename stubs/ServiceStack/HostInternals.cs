// Stand-in for ServiceStack v3 (written from this repository's callers): the inner parts of the
// self-hosted HTTP host - the services and routes it found, the request and response over
// HttpListener, the body formats and the multipart reader.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using log4net;
using ProtoBuf.Meta;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;

namespace ServiceStack.WebHost.Endpoints.Support
{
    /// <summary>
    /// The services found in the host's assemblies, by request DTO type, by DTO name (short and
    /// full) and by [Route] path; runs a DTO's action.
    /// </summary>
    internal class ServiceController : IServiceController
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ServiceController));
        private static readonly string[] ActionNames = { "Get", "Post", "Put", "Delete", "Any" };

        private readonly HttpListenerBase _host;
        private readonly Dictionary<Type, Operation> _byType = new Dictionary<Type, Operation>();
        private readonly Dictionary<string, Operation> _byName = new Dictionary<string, Operation>(StringComparer.OrdinalIgnoreCase);
        private readonly List<RestPath> _paths = new List<RestPath>();

        public ServiceController(HttpListenerBase host)
        {
            _host = host;
        }

        public void Register(IEnumerable<Assembly> assemblies)
        {
            foreach (Type serviceType in assemblies.Where(a => a != null).Distinct().SelectMany(loadableTypes)
                .Where(t => typeof(ServiceInterface.Service).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters))
            {
                foreach (MethodInfo method in serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (!ActionNames.Contains(method.Name, StringComparer.OrdinalIgnoreCase) || method.IsGenericMethod
                        || parameters.Length != 1 || parameters[0].ParameterType.IsPrimitive || parameters[0].ParameterType == typeof(string))
                        continue;
                    addAction(serviceType, method, parameters[0].ParameterType);
                }
            }
        }

        private static IEnumerable<Type> loadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private void addAction(Type serviceType, MethodInfo method, Type requestType)
        {
            Operation operation;
            if (!_byType.TryGetValue(requestType, out operation))
            {
                operation = new Operation(requestType, serviceType);
                _byType.Add(requestType, operation);
                _byName[requestType.FullName] = operation;
                if (_byName.ContainsKey(requestType.Name))
                    _log.WarnFormat("Request DTOs {0} and {1} share a name; /{{format}}/syncreply/{2} reaches the first, the full name reaches each.",
                        _byName[requestType.Name].RequestType.FullName, requestType.FullName, requestType.Name);
                else
                    _byName.Add(requestType.Name, operation);
                foreach (RouteAttribute route in requestType.GetCustomAttributes(typeof(RouteAttribute), true))
                {
                    _paths.Add(new RestPath(route.Path, route.Verbs, operation));
                }
            }
            else if (operation.ServiceType != serviceType)
            {
                _log.WarnFormat("{0} is served by {1}; {2} is not used for it.", requestType.FullName, operation.ServiceType.FullName, serviceType.FullName);
                return;
            }
            if (!operation.Actions.ContainsKey(method.Name))
                operation.Actions.Add(method.Name, method);
        }

        /// <summary>
        /// The operation of a path: /{format}/syncreply/{DtoName}, else the [Route] paths. Where
        /// routes of several DTOs match, the one with the most literal segments wins, else the one
        /// found first.
        /// </summary>
        public Operation Match(ListenerRequest req, string[] segments, out string format, out Dictionary<string, string> pathVariables)
        {
            format = null;
            pathVariables = new Dictionary<string, string>();
            if (segments == null)
                return null;
            Operation operation;
            // Only syncreply is matched in this stub; ServiceStack also serves
            // /{format}/asynconeway/{DtoName}.
            if (segments.Length == 3 && string.Equals(segments[1], "syncreply", StringComparison.OrdinalIgnoreCase)
                && _byName.TryGetValue(segments[2], out operation))
            {
                format = segments[0];
                return operation;
            }
            var matches = new List<KeyValuePair<RestPath, Dictionary<string, string>>>();
            foreach (RestPath path in _paths)
            {
                Dictionary<string, string> variables = path.Match(req.HttpMethod, segments);
                if (variables != null)
                    matches.Add(new KeyValuePair<RestPath, Dictionary<string, string>>(path, variables));
            }
            if (matches.Count == 0)
                return null;
            KeyValuePair<RestPath, Dictionary<string, string>> chosen = matches.OrderByDescending(m => m.Key.LiteralCount).First();
            pathVariables = chosen.Value;
            return chosen.Key.Operation;
        }

        /// <summary>Runs the action of the request's verb (POST when the context has none), else Any.</summary>
        public object Execute(object request, IRequestContext requestContext)
        {
            Operation operation;
            if (!_byType.TryGetValue(request.GetType(), out operation))
                throw new NotImplementedException(string.Format("No service takes a {0}.", request.GetType().FullName));
            var context = requestContext as RequestContext;
            string verb = context == null || context.Verb == null ? "POST" : context.Verb;
            MethodInfo action = operation.GetAction(verb);
            if (action == null)
                throw new NotImplementedException(string.Format("No {0} or Any action takes a {1}.", verb, operation.RequestType.Name));
            return Execute(request, requestContext, operation, action);
        }

        internal object Execute(object request, IRequestContext requestContext, Operation operation, MethodInfo action)
        {
            var service = (ServiceInterface.Service)Activator.CreateInstance(operation.ServiceType);
            service.Host = _host;
            service.RequestContext = requestContext;
            _host.Container.AutoWire(service);
            try
            {
                return action.Invoke(service, new[] { request });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>A request DTO type, the service that takes it, and its actions by verb.</summary>
    internal class Operation
    {
        public Operation(Type requestType, Type serviceType)
        {
            RequestType = requestType;
            ServiceType = serviceType;
            Actions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            Type returns = requestType.GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IReturn<>));
            ResponseType = returns != null
                ? returns.GetGenericArguments()[0]
                : requestType.Assembly.GetType(requestType.FullName + "Response");
        }

        public Type RequestType { get; private set; }

        public Type ServiceType { get; private set; }

        /// <summary>The T of IReturn&lt;T&gt;, else the type named after the request plus "Response".</summary>
        public Type ResponseType { get; private set; }

        public Dictionary<string, MethodInfo> Actions { get; private set; }

        public MethodInfo GetAction(string verb)
        {
            MethodInfo action;
            if (verb != null && Actions.TryGetValue(verb, out action))
                return action;
            return Actions.TryGetValue("Any", out action) ? action : null;
        }

        /// <summary>The filters of the service class (with its bases) and of the action, by Priority.</summary>
        public IEnumerable<RequestFilterAttribute> GetFilterAttributes(MethodInfo action)
        {
            // Only request filter attributes are collected; ServiceStack also runs
            // ResponseFilterAttribute after the action, which this stub never does.
            return ServiceType.GetCustomAttributes(typeof(RequestFilterAttribute), true)
                .Concat(action.GetCustomAttributes(typeof(RequestFilterAttribute), true))
                .Cast<RequestFilterAttribute>()
                .OrderBy(a => a.Priority);
        }

        public static object CreateInstance(Type type)
        {
            return type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : FormatterServices.GetUninitializedObject(type);
        }

        /// <summary>
        /// The response DTO for a failed request (the operation's response type, else the action's
        /// return type) with its ResponseStatus set to status, or an ErrorResponse where that type
        /// has no IHasResponseStatus.
        /// </summary>
        public static object CreateErrorResponse(Operation operation, MethodInfo action, ResponseStatus status)
        {
            Type type = operation == null ? null : operation.ResponseType;
            if (type == null && action != null && action.ReturnType != typeof(object) && action.ReturnType != typeof(void))
                type = action.ReturnType;
            object dto = null;
            if (type != null && !type.IsAbstract)
            {
                try
                {
                    dto = CreateInstance(type);
                }
                catch (Exception)
                {
                    dto = null;
                }
            }
            var hasStatus = dto as IHasResponseStatus;
            if (hasStatus == null)
                return new ErrorResponse { ResponseStatus = status };
            hasStatus.ResponseStatus = status;
            return dto;
        }
    }

    /// <summary>The answer to a failed request whose DTO has no response type.</summary>
    [DataContract]
    internal class ErrorResponse
    {
        [DataMember(Order = 1)]
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>A [Route] path: literal segments, {Name} variables and a final {Name*} for the rest.</summary>
    internal class RestPath
    {
        private readonly string[] _parts;
        private readonly HashSet<string> _verbs;

        public RestPath(string path, string verbs, Operation operation)
        {
            _parts = (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] verbList = (verbs ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim().ToUpperInvariant()).ToArray();
            _verbs = verbList.Length == 0 || verbList.Contains("ANY") ? null : new HashSet<string>(verbList);
            Operation = operation;
            LiteralCount = _parts.Count(p => !p.StartsWith("{"));
        }

        public Operation Operation { get; private set; }

        public int LiteralCount { get; private set; }

        /// <summary>The path variables when the verb and the segments match, else null.</summary>
        public Dictionary<string, string> Match(string verb, string[] segments)
        {
            if (_verbs != null && !_verbs.Contains(verb))
                return null;
            var variables = new Dictionary<string, string>();
            for (int i = 0; i < _parts.Length; i++)
            {
                string part = _parts[i];
                bool isVariable = part.StartsWith("{") && part.EndsWith("}");
                if (isVariable && part.EndsWith("*}") && i == _parts.Length - 1)
                {
                    variables[part.Substring(1, part.Length - 3)] = string.Join("/", segments.Skip(i));
                    return variables;
                }
                if (i >= segments.Length)
                    return null;
                if (isVariable)
                    variables[part.Substring(1, part.Length - 2)] = segments[i];
                else if (!string.Equals(part, segments[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return segments.Length == _parts.Length ? variables : null;
        }
    }

    /// <summary>The body formats by content type: JSON (ServiceStack.Text) and protobuf (protobuf-net's default model).</summary>
    internal class ContentTypes : IContentTypeFilter
    {
        public const string Json = "application/json";
        public const string ProtoBuf = "application/x-protobuf";

        private readonly ConcurrentDictionary<string, Tuple<Action<IRequestContext, object, Stream>, Func<Type, Stream, object>>> _types =
            new ConcurrentDictionary<string, Tuple<Action<IRequestContext, object, Stream>, Func<Type, Stream, object>>>();

        public ContentTypes()
        {
            // As the JSON client: reads every "__type", not only ServiceStack.Text's whitelisted ones.
            JsConfig.AllowRuntimeType = type => true;
            // Only JSON and protobuf are registered in this stub; ServiceStack also registers XML,
            // JSV and CSV by default, and adds protobuf through its ProtoBufFormat plug-in.
            Register(Json, (context, dto, stream) => JsonSerializer.SerializeToStream(dto, dto.GetType(), stream),
                (type, stream) => JsonSerializer.DeserializeFromStream(type, stream));
            Register(ProtoBuf, (context, dto, stream) => RuntimeTypeModel.Default.Serialize(stream, dto),
                (type, stream) => RuntimeTypeModel.Default.Deserialize(stream, null, type));
        }

        public void Register(string contentType, Action<IRequestContext, object, Stream> streamSerializer, Func<Type, Stream, object> streamDeserializer)
        {
            _types[BaseType(contentType)] = Tuple.Create(streamSerializer, streamDeserializer);
        }

        public bool CanRead(string contentType)
        {
            return contentType != null && _types.ContainsKey(contentType);
        }

        /// <summary>The content type of a format name: json gives application/json.</summary>
        public string ForFormat(string format)
        {
            string contentType = "application/" + format.ToLowerInvariant();
            return CanRead(contentType) ? contentType : null;
        }

        public object Deserialize(string contentType, Type type, Stream stream)
        {
            return _types[contentType].Item2(type, stream);
        }

        public void Serialize(string contentType, IRequestContext requestContext, object dto, Stream stream)
        {
            _types[contentType].Item1(requestContext, dto, stream);
        }

        /// <summary>The media type without parameters, in lower case.</summary>
        public static string BaseType(string contentType)
        {
            return contentType == null ? null : contentType.Split(';')[0].Trim().ToLowerInvariant();
        }
    }

    internal class RequestContext : IRequestContext
    {
        private readonly IHttpRequest _request;
        private readonly IHttpResponse _response;

        public RequestContext(IHttpRequest request, IHttpResponse response, string verb)
        {
            _request = request;
            _response = response;
            Verb = verb;
        }

        public string Verb { get; private set; }

        public T Get<T>() where T : class
        {
            return (_request as T) ?? (_response as T);
        }

        public string GetHeader(string headerName)
        {
            return _request == null ? null : _request.Headers[headerName];
        }
    }

    /// <summary>An HttpListenerRequest whose body has been read into memory.</summary>
    internal class ListenerRequest : IHttpRequest
    {
        private readonly HttpListenerRequest _request;
        private string _sessionId;

        public ListenerRequest(HttpListenerContext context, HttpListenerBase host, ListenerResponse response)
        {
            _request = context.Request;
            Host = host;
            Response = response;
            Items = new Dictionary<string, object>();
            Cookies = new Dictionary<string, Cookie>();
            foreach (Cookie cookie in _request.Cookies)
            {
                Cookies[cookie.Name] = cookie;
            }
            Files = new IFile[0];
            using (var body = new MemoryStream())
            {
                if (_request.HasEntityBody)
                    _request.InputStream.CopyTo(body);
                Body = body.ToArray();
            }
        }

        public HttpListenerBase Host { get; private set; }

        public ListenerResponse Response { get; private set; }

        public byte[] Body { get; private set; }

        public string HttpMethod
        {
            get { return _request.HttpMethod.ToUpperInvariant(); }
        }

        public string ContentType
        {
            get { return _request.ContentType; }
        }

        public NameValueCollection QueryString
        {
            get { return _request.QueryString; }
        }

        public object OriginalRequest
        {
            get { return _request; }
        }

        public string AbsoluteUri
        {
            get { return _request.Url.AbsoluteUri; }
        }

        public string RemoteIp
        {
            get { return _request.RemoteEndPoint == null ? null : _request.RemoteEndPoint.Address.ToString(); }
        }

        public string UserHostAddress
        {
            get { return RemoteIp; }
        }

        public NameValueCollection Headers
        {
            get { return _request.Headers; }
        }

        public IDictionary<string, Cookie> Cookies { get; private set; }

        public Dictionary<string, object> Items { get; private set; }

        public IFile[] Files { get; set; }

        public string GetRawBody()
        {
            return Encoding.UTF8.GetString(Body);
        }

        /// <summary>The ss-id cookie's value; a client without one is given a new one.</summary>
        public string SessionId
        {
            get
            {
                if (_sessionId == null)
                {
                    Cookie cookie;
                    if (Cookies.TryGetValue(ServiceExtensions.SessionCookie, out cookie) && !string.IsNullOrEmpty(cookie.Value))
                        _sessionId = cookie.Value;
                    else
                    {
                        _sessionId = Guid.NewGuid().ToString("N");
                        Response.SetCookie(ServiceExtensions.SessionCookie, _sessionId);
                    }
                }
                return _sessionId;
            }
        }
    }

    internal class ListenerResponse : IHttpResponse
    {
        private readonly HttpListenerResponse _response;

        public ListenerResponse(HttpListenerResponse response)
        {
            _response = response;
        }

        public bool IsClosed { get; private set; }

        public int StatusCode
        {
            get { return _response.StatusCode; }
            set
            {
                _response.StatusCode = value;
                _response.StatusDescription = HttpWorkerRequest.GetStatusDescription(value);
            }
        }

        public string StatusDescription
        {
            get { return _response.StatusDescription; }
            set { _response.StatusDescription = value; }
        }

        public Stream OutputStream
        {
            get { return _response.OutputStream; }
        }

        public void AddHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                _response.ContentType = value;
            else if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                _response.ContentLength64 = long.Parse(value);
            else
                _response.AddHeader(name, value);
        }

        public void SetCookie(string name, string value)
        {
            if (!IsClosed)
                _response.SetCookie(new Cookie(name, value, "/"));
        }

        public void Write(MemoryStream body)
        {
            _response.ContentLength64 = body.Length;
            body.WriteTo(_response.OutputStream);
        }

        public void End()
        {
            if (IsClosed)
                return;
            IsClosed = true;
            try
            {
                _response.Close();
            }
            catch (Exception)
            {
                // The client has gone, or an IStreamWriter has closed the stream already.
            }
        }
    }

    internal class HttpFile : IFile
    {
        public HttpFile(Stream inputStream)
        {
            InputStream = inputStream;
        }

        public Stream InputStream { get; private set; }
    }

    /// <summary>Reads a multipart/form-data body: its fields, and its files (parts with a file name).</summary>
    internal static class Multipart
    {
        public static IFile[] Parse(byte[] body, string contentType, NameValueCollection fields)
        {
            string boundary = contentType.Split(';').Select(p => p.Trim())
                .Where(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring("boundary=".Length).Trim('"')).FirstOrDefault();
            var files = new List<IFile>();
            if (string.IsNullOrEmpty(boundary))
                return files.ToArray();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int position = indexOf(body, delimiter, 0);
            while (position >= 0)
            {
                int start = position + delimiter.Length + 2;
                int next = indexOf(body, delimiter, start);
                if (next < 0)
                    break;
                int headersEnd = indexOf(body, headerEnd, start);
                if (headersEnd >= 0 && headersEnd < next)
                {
                    string headers = Encoding.UTF8.GetString(body, start, headersEnd - start);
                    int dataStart = headersEnd + headerEnd.Length;
                    int length = Math.Max(0, next - 2 - dataStart);
                    string name = dispositionValue(headers, "name");
                    if (dispositionValue(headers, "filename") != null)
                        files.Add(new HttpFile(new MemoryStream(body, dataStart, length, false)));
                    else if (name != null)
                        fields.Add(name, Encoding.UTF8.GetString(body, dataStart, length));
                }
                position = next;
            }
            return files.ToArray();
        }

        private static string dispositionValue(string headers, string key)
        {
            foreach (string part in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return trimmed.Substring(key.Length + 1).Trim('"');
            }
            return null;
        }

        private static int indexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
