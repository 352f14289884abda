// Stand-in for ServiceStack v3 (written from this repository's callers): the service clients of
// ServiceStack.ServiceClient.Web and ServiceStack.Plugins.ProtoBuf, over HttpWebRequest.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ProtoBuf.Meta;
using ServiceStack.ServiceHost;
using ServiceStack.Text;

namespace ServiceStack.ServiceClient.Web
{
    /// <summary>
    /// Posts a request DTO to the first [Route] of its type that allows POST and whose {variables}
    /// all have a value, else to {BaseUri}/{format}/syncreply/{full type name}. A failed call gives
    /// the WebException, with the response DTO read from the error body where there is one.
    /// </summary>
    public abstract class ServiceClientBase
    {
        private readonly string _syncReplyBaseUri;

        protected ServiceClientBase(string baseUri, string format)
        {
            BaseUri = baseUri.TrimEnd('/');
            _syncReplyBaseUri = BaseUri + "/" + format + "/syncreply";
        }

        /// <summary>
        /// asyncOneWayBaseUri and format are ignored in this stub, unlike ServiceStack, which keeps
        /// the one-way base URI for its one-way sends.
        /// </summary>
        protected ServiceClientBase(string syncReplyBaseUri, string asyncOneWayBaseUri, string format)
        {
            BaseUri = syncReplyBaseUri.TrimEnd('/');
            _syncReplyBaseUri = BaseUri;
        }

        public string BaseUri { get; set; }

        protected abstract string ContentType { get; }

        protected abstract void SerializeToStream(object request, Stream stream);

        protected abstract object DeserializeFromStream(Type type, Stream stream);

        /// <summary>With TResponse HttpWebResponse, gives the response itself, unread.</summary>
        public virtual TResponse Get<TResponse>(string relativeUrl)
        {
            return throwOnError(send<TResponse>("GET", BaseUri + "/" + relativeUrl.TrimStart('/'), null));
        }

        public virtual TResponse Post<TResponse>(IReturn<TResponse> request)
        {
            return throwOnError(post<TResponse>(request));
        }

        /// <summary>Posts on a pool thread, then calls onSuccess, or onError with the error's response DTO (or default).</summary>
        public virtual void PostAsync<TResponse>(IReturn<TResponse> request, Action<TResponse> onSuccess, Action<TResponse, Exception> onError)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Tuple<TResponse, Exception> result;
                try
                {
                    result = post<TResponse>(request);
                }
                catch (Exception ex)
                {
                    result = Tuple.Create(default(TResponse), ex);
                }
                if (result.Item2 == null)
                    onSuccess(result.Item1);
                else
                    onError(result.Item1, result.Item2);
            });
        }

        private static TResponse throwOnError<TResponse>(Tuple<TResponse, Exception> result)
        {
            // A failed call rethrows the WebException itself in this stub, unlike ServiceStack,
            // which throws a WebServiceException that carries the status and the response DTO.
            if (result.Item2 != null)
                throw result.Item2;
            return result.Item1;
        }

        private Tuple<TResponse, Exception> post<TResponse>(object request)
        {
            return send<TResponse>("POST", urlFor(request), request);
        }

        private string urlFor(object request)
        {
            Type type = request.GetType();
            foreach (RouteAttribute route in type.GetCustomAttributes(typeof(RouteAttribute), true))
            {
                string[] verbs = (route.Verbs ?? string.Empty).ToUpperInvariant().Split(',').Select(v => v.Trim()).ToArray();
                if (!verbs.Contains("POST") && !verbs.Contains("ANY") && verbs.Any(v => v.Length > 0))
                    continue;
                bool complete = true;
                string path = Regex.Replace(route.Path, @"\{(\w+)\*?\}", m =>
                {
                    PropertyInfo property = type.GetProperty(m.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    object value = property == null ? null : property.GetValue(request, null);
                    complete &= value != null;
                    return value == null ? string.Empty : Uri.EscapeDataString(value.ToString());
                });
                if (complete)
                    return BaseUri + "/" + path.TrimStart('/');
            }
            return _syncReplyBaseUri + "/" + type.FullName;
        }

        private Tuple<TResponse, Exception> send<TResponse>(string method, string url, object body)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = method;
            webRequest.Accept = ContentType;
            if (body != null)
            {
                webRequest.ContentType = ContentType;
                var buffer = new MemoryStream();
                SerializeToStream(body, buffer);
                webRequest.ContentLength = buffer.Length;
                using (Stream stream = webRequest.GetRequestStream())
                {
                    buffer.WriteTo(stream);
                }
            }

            HttpWebResponse webResponse;
            try
            {
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                TResponse errorDto = default(TResponse);
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null && typeof(TResponse) != typeof(HttpWebResponse))
                {
                    try
                    {
                        errorDto = read<TResponse>(errorResponse);
                    }
                    catch (Exception)
                    {
                        errorDto = default(TResponse);
                    }
                }
                return Tuple.Create(errorDto, (Exception)ex);
            }
            if (typeof(TResponse) == typeof(HttpWebResponse))
                return Tuple.Create((TResponse)(object)webResponse, (Exception)null);
            return Tuple.Create(read<TResponse>(webResponse), (Exception)null);
        }

        private TResponse read<TResponse>(HttpWebResponse webResponse)
        {
            using (webResponse)
            using (Stream stream = webResponse.GetResponseStream())
            {
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                if (buffer.Length == 0)
                    return default(TResponse);
                buffer.Position = 0;
                return (TResponse)DeserializeFromStream(typeof(TResponse), buffer);
            }
        }
    }

    /// <summary>A client that speaks JSON (ServiceStack.Text).</summary>
    public class JsonServiceClient : ServiceClientBase
    {
        static JsonServiceClient()
        {
            // Reads the "__type" of every subtype that the DTOs carry in a property of its base
            // type, not only the types of ServiceStack.Text's whitelist.
            JsConfig.AllowRuntimeType = type => true;
        }

        public JsonServiceClient(string baseUri)
            : base(baseUri, "json")
        {
        }

        public JsonServiceClient(string syncReplyBaseUri, string asyncOneWayBaseUri)
            : base(syncReplyBaseUri, asyncOneWayBaseUri, "json")
        {
        }

        protected override string ContentType
        {
            get { return "application/json"; }
        }

        protected override void SerializeToStream(object request, Stream stream)
        {
            JsonSerializer.SerializeToStream(request, request.GetType(), stream);
        }

        protected override object DeserializeFromStream(Type type, Stream stream)
        {
            return JsonSerializer.DeserializeFromStream(type, stream);
        }
    }
}

namespace ServiceStack.Plugins.ProtoBuf
{
    using ServiceStack.ServiceClient.Web;

    /// <summary>A client that speaks protobuf (application/x-protobuf, protobuf-net's default model).</summary>
    public class ProtoBufServiceClient : ServiceClientBase
    {
        public ProtoBufServiceClient(string baseUri)
            : base(baseUri, "x-protobuf")
        {
        }

        public ProtoBufServiceClient(string syncReplyBaseUri, string asyncOneWayBaseUri)
            : base(syncReplyBaseUri, asyncOneWayBaseUri, "x-protobuf")
        {
        }

        protected override string ContentType
        {
            get { return "application/x-protobuf"; }
        }

        protected override void SerializeToStream(object request, Stream stream)
        {
            RuntimeTypeModel.Default.Serialize(stream, request);
        }

        protected override object DeserializeFromStream(Type type, Stream stream)
        {
            return RuntimeTypeModel.Default.Deserialize(stream, null, type);
        }
    }
}
