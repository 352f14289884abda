using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Security;
using log4net;
using ProtoBuf;
using ProtoBuf.Meta;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using RalmeNex.Rpc;

namespace RalmeNex.Web.Services.Common
{
    /// <summary>
    /// The helpers of the web services: finding the service assemblies, reading the caller's API
    /// token or forms authentication cookie, and the protobuf model of the request and response
    /// types that carry no protobuf attributes.
    /// </summary>
    public static class Utilities
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Utilities));
        private static readonly object _protobufLock = new object();
        private static bool _protobufInitialized = false;

        private const string ApiKeyHeader = "x-api-key";
        private const string RequestInfoKey = "RalmeNex.RequestInfo";

        #region Service Assemblies

        /// <summary>
        /// The assemblies (dll and exe) of the application's folders that hold services.
        /// </summary>
        public static Assembly[] GetServiceAssemblies()
        {
            return GetServiceAssemblies(t => new MethodInfo[0], new List<MethodInfo>());
        }

        /// <summary>
        /// The assemblies (dll and exe) of the application's folders that hold services. Every public
        /// type of every assembly there is handed to <paramref name="startupMethods"/>, and the
        /// methods it returns are added to <paramref name="found"/>.
        /// </summary>
        public static Assembly[] GetServiceAssemblies(FindStartupMethods startupMethods, List<MethodInfo> found)
        {
            var serviceAssemblies = new List<Assembly>();
            foreach (Assembly assembly in applicationAssemblies())
            {
                bool hasServices = false;
                foreach (Type type in publicTypes(assembly))
                {
                    hasServices |= typeof(Service).IsAssignableFrom(type) && !type.IsAbstract;
                    IEnumerable<MethodInfo> methods = startupMethods(type);
                    if (methods != null)
                        found.AddRange(methods.Where(m => !found.Contains(m)));
                }
                if (hasServices)
                    serviceAssemblies.Add(assembly);
            }
            return serviceAssemblies.ToArray();
        }

        /// <summary>
        /// The public static methods named ConfigurationHelper that take the web host.
        /// </summary>
        public static IEnumerable<MethodInfo> MatchStaticMethodsNamedConfigurationHelper(Type type)
        {
            if (type.ContainsGenericParameters)
                return new MethodInfo[0];
            return type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "ConfigurationHelper" && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(DynamicLongRunningAppHostHttpListener)))
                .ToList();
        }

        private static IEnumerable<Assembly> applicationAssemblies()
        {
            var folders = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath))
                folders.AddRange(AppDomain.CurrentDomain.RelativeSearchPath.Split(';')
                    .Select(p => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p)));

            var assemblies = new List<Assembly>();
            foreach (string file in folders.Where(Directory.Exists)
                .SelectMany(f => Directory.GetFiles(f, "*.dll").Concat(Directory.GetFiles(f, "*.exe"))))
            {
                try
                {
                    Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                    if (!assemblies.Contains(assembly))
                        assemblies.Add(assembly);
                }
                catch (Exception ex)
                {
                    _log.DebugFormat("Not scanning [{0}] for services: {1}", file, ex.Message);
                }
            }
            return assemblies;
        }

        private static IEnumerable<Type> publicTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.IsVisible);
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Checks that an ASP.NET session keeps coming from the same client address and user agent;
        /// a session taken over by another client fails, with the two in <paramref name="details"/>.
        /// </summary>
        public static bool VerifyUniqueRequestInfo(HttpRequest request, out string details)
        {
            details = null;
            HttpContext context = HttpContext.Current;
            if (context == null || context.Session == null)
                return true;

            string requestInfo = string.Format("{0} {1}", request.UserHostAddress, request.UserAgent);
            string knownInfo = context.Session[RequestInfoKey] as string;
            if (knownInfo == null)
            {
                context.Session[RequestInfoKey] = requestInfo;
                return true;
            }
            if (knownInfo == requestInfo)
                return true;

            details = string.Format("session [{0}] began from [{1}], now comes from [{2}]", context.Session.SessionID, knownInfo, requestInfo);
            return false;
        }

        /// <summary>
        /// Reads the x-api-key header, base64 of "user:secret", once per request (the request's
        /// items keep it).
        /// </summary>
        public static bool LocateApiToken(Dictionary<string, object> items, NameValueCollection headers, out string user, out string secret)
        {
            user = null;
            secret = null;
            object located = null;
            string[] tokens = items != null && items.TryGetValue(ApiKeyHeader, out located) ? located as string[] : null;
            if (tokens == null)
            {
                string apiKey = headers == null ? null : headers[ApiKeyHeader];
                if (string.IsNullOrEmpty(apiKey))
                    return false;
                try
                {
                    tokens = RalmeNex.Utilities.FromBase64(apiKey).Split(':');
                }
                catch (FormatException)
                {
                    _log.WarnFormat("The {0} header is no base64 text.", ApiKeyHeader);
                    return false;
                }
                if (tokens.Length != 2)
                {
                    _log.WarnFormat("The {0} header holds no user:secret pair.", ApiKeyHeader);
                    return false;
                }
                if (items != null)
                    items[ApiKeyHeader] = tokens;
            }
            user = tokens[0];
            secret = tokens[1];
            return true;
        }

        /// <summary>
        /// The forms authentication ticket, from the forms cookie or else from a header of the same
        /// name (for clients that keep no cookies).
        /// </summary>
        public static bool LocateAuthCookie(IDictionary<string, Cookie> cookies, NameValueCollection headers, out string ticket)
        {
            Cookie cookie;
            ticket = cookies != null && cookies.TryGetValue(FormsAuthentication.FormsCookieName, out cookie) ? cookie.Value : null;
            if (string.IsNullOrEmpty(ticket) && headers != null)
                ticket = headers[FormsAuthentication.FormsCookieName];
            return !string.IsNullOrEmpty(ticket);
        }

        /// <summary>
        /// Decrypts a forms authentication ticket; an unreadable or expired one fails.
        /// </summary>
        public static bool EvaluateAuthCookie(string ticket, out string userName)
        {
            userName = null;
            FormsAuthenticationTicket authTicket;
            try
            {
                authTicket = FormsAuthentication.Decrypt(ticket);
            }
            catch (Exception ex)
            {
                _log.WarnFormat("Unable to decrypt the authentication ticket: {0}", ex.Message);
                return false;
            }
            if (authTicket == null || authTicket.Expired)
                return false;
            userName = authTicket.Name;
            return true;
        }

        #endregion

        #region Protobuf

        /// <summary>
        /// Adds the base request and response types to protobuf-net's default model: Request (Id),
        /// Response (RequestId, ResponseStatus), and as subtypes of ResponseStatus the
        /// <see cref="ProcessStatus"/> (100, with its Duration) and the Rpc <see cref="CallStatus"/>
        /// (400). The services then add their own types as subtypes of these.
        /// </summary>
        public static void SetupProtobufSerializers(bool compile)
        {
            lock (_protobufLock)
            {
                if (!_protobufInitialized)
                {
                    _protobufInitialized = true;
                    RuntimeTypeModel model = RuntimeTypeModel.Default;
                    model.Add(typeof(Request), false).Add("Id");
                    model.Add(typeof(Response), false).Add("RequestId", "ResponseStatus");

                    MetaType status = model[typeof(ResponseStatus)];
                    TryAddSubType(status, 100, typeof(ProcessStatus));
                    model[typeof(ProcessStatus)].Add(1, "Duration");
                    TryAddSubType(status, 400, typeof(CallStatus));
                }
                if (compile)
                    RuntimeTypeModel.Default.CompileInPlace();
            }
        }

        /// <summary>
        /// Adds <paramref name="derived"/> as subtype <paramref name="field"/> of the type, unless
        /// that field or that type is one of its subtypes already.
        /// </summary>
        public static void TryAddSubType(MetaType metaType, int field, Type derived)
        {
            SubType known = metaType.GetSubtypes().FirstOrDefault(s => s.FieldNumber == field || s.DerivedType.Type == derived);
            if (known == null)
                metaType.AddSubType(field, derived);
            else if (known.FieldNumber != field || known.DerivedType.Type != derived)
                _log.WarnFormat("Not adding [{0}] as subtype {1} of [{2}]; [{3}] is subtype {4}.",
                    derived.FullName, field, metaType.Type.FullName, known.DerivedType.Type.FullName, known.FieldNumber);
        }

        /// <summary>
        /// Gives a type without protobuf attributes its fields: its public read-write properties,
        /// with those of its base classes up to Request, Response or ResponseStatus, which are
        /// modelled themselves; base classes first, then by name, numbered on from the type's last
        /// field. A [ProtoContract] type keeps the fields of its attributes.
        /// </summary>
        public static void addTypeToProtobufModel(RuntimeTypeModel model, Type type)
        {
            MetaType metaType = model[type];
            if (Attribute.IsDefined(type, typeof(ProtoContractAttribute), false))
                return;

            var levels = new List<Type>();
            for (Type level = type; level != null && level != typeof(object); level = level.BaseType)
            {
                if (level != type && (level == typeof(Request) || level == typeof(Response) || level == typeof(ResponseStatus)))
                    break;
                levels.Insert(0, level);
            }

            ValueMember[] fields = metaType.GetFields();
            var names = new HashSet<string>(fields.Select(f => f.Name));
            int field = fields.Length == 0 ? 0 : fields.Max(f => f.FieldNumber);
            foreach (PropertyInfo property in levels.SelectMany(level => level
                .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.Name, StringComparer.Ordinal)))
            {
                if (names.Add(property.Name))
                    metaType.Add(++field, property.Name);
            }
        }

        #endregion

        /// <summary>
        /// A path relative to the application's folder made absolute; see RalmeNex.Utilities.ResolveRelativePath.
        /// </summary>
        public static string ResolveRelativePath(string path)
        {
            return RalmeNex.Utilities.ResolveRelativePath(path);
        }
    }
}
