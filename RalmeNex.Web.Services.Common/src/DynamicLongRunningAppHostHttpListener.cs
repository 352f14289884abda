using System;
using System.Collections.Generic;
using System.Reflection;
using Funq;
using log4net;
using ServiceStack.CacheAccess;
using ServiceStack.CacheAccess.Providers;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Support;
using RalmeNex.SecurityManagement;
using AppHost = ServiceStack.WebHost.Endpoints.AppHostHttpListenerLongRunningBase;
using Config = ServiceStack.WebHost.Endpoints.EndpointHostConfig;


namespace RalmeNex.Web.Services.Common
{
    /// <summary>
    /// This is a honed down, more lite-weight version of the ServiceStack.WebHost.Endpoint/AppHostHttpListener class.
    /// It was easier to copy the class and pair it down than it was to figure ways around the seemingly monolithic
    /// instantiations in the parent class.
    /// </summary>
    /// <remarks>
    /// THIS CLASS REQUIRES THE USE OF protobuf-net PRECOMPILATION FOR PROTOBUFFER (.pb) REQUESTS/RESPONSES.
    /// If the solution is not precompiled, you will see a 500 error message with a type name for a message
    /// class and the following EndOfStream exception message:
    ///
    ///   ServerStack.Common.WebHost.EndpointHost.EndpointHandlerBase [ERROR] - ProcessProtoBufRequest():
    ///   System.IO.EndOfStreamException - Unexpected end of stream whilst iterating
    ///   message primitives with expected field number 5; this may indicate an invalid size or corrupt stream
    ///   (running against version1 data?)
    ///
    /// The problem is that in development/debug mode, the value will always be null.
    ///
    /// Without this, there's no pathway to conduct reflection to get (or guarantee) the type of the
    /// expected request payload.  For releases, we precompile the solution with sgen in the post-build step.
    /// </remarks>
    public class DynamicLongRunningAppHostHttpListener
        : AppHost
    {
        #region Constructors and Destructors

        /// <summary>
        /// Runs once per process, so the service assemblies are scanned a single time and the
        /// helper list is shared by every listener instance.
        /// </summary>
        static DynamicLongRunningAppHostHttpListener()
        {
            _log = LogManager.GetLogger(typeof(DynamicLongRunningAppHostHttpListener));

            _assembliesToLoad  = Utilities.GetServiceAssemblies();
            _configurationHelpers = new List<MethodInfo>();
        }
        #endregion


        #region Fields and Constants

        private static ILog _log;

        private bool                    _secure = false;
        private IAppHostSetupProvider   _setupProvider = null;

        private static Assembly[] _assembliesToLoad = null;
        private static List<MethodInfo>  _configurationHelpers = null;
        #endregion


        #region Constructors and Destructors

        /// <summary>
        /// Default constructor for the <see cref="AppHostHttpListener"/> class.
        /// </summary>
        /// <remarks>
        /// This is set with an execution timeout 500ms, the default for ServiceStack.Common.Web.BaseHttpListener.
        /// </remarks>
        private DynamicLongRunningAppHostHttpListener()
            : base(500)
        {
        }


        /// <summary>
        /// Uses the assembly set found by the static constructor, not a fresh scan.
        /// </summary>
        private DynamicLongRunningAppHostHttpListener(string serviceName, bool secure)
            : this(serviceName, secure, _assembliesToLoad, null)
        {
        }


        private DynamicLongRunningAppHostHttpListener(
            string serviceName,
            bool secure,
            Assembly[] assembliesToLoad,
            IAppHostSetupProvider pathsProvider)
            : base(serviceName, assembliesToLoad)
        {
            _setupProvider = pathsProvider;
            _secure = secure;

            // Each helper is invoked as a static method with this listener as its only argument,
            // so a helper must be static and take one parameter. It runs here, before Init() and
            // therefore before Configure(). A throwing helper surfaces as a
            // TargetInvocationException and aborts construction.
            foreach ( System.Reflection.MethodInfo method in _configurationHelpers )
            {
                method.Invoke(null, new object[] { this });
            }
        }
        #endregion


        #region Public Methods and Operators

        public static DynamicLongRunningAppHostHttpListener Create(string serviceName, bool secure)
        {
            // The static helper list is handed to the assembly scan along with the matcher; the
            // overloads that take explicit assemblies skip this and use whatever the list already
            // holds.
            return Create(serviceName, secure, Utilities.GetServiceAssemblies(new FindStartupMethods(Utilities.MatchStaticMethodsNamedConfigurationHelper), _configurationHelpers), null);
        }

        public static DynamicLongRunningAppHostHttpListener Create(string serviceName, bool secure, IAppHostSetupProvider pathsProvider)
        {
            return Create(serviceName, secure, Utilities.GetServiceAssemblies(new FindStartupMethods(Utilities.MatchStaticMethodsNamedConfigurationHelper), _configurationHelpers), pathsProvider);
        }

        public static DynamicLongRunningAppHostHttpListener Create(string serviceName, bool secure, Assembly[] serviceAssemblies)
        {
            return Create(serviceName, secure, serviceAssemblies, null);
        }

        public static DynamicLongRunningAppHostHttpListener Create(string serviceName, bool secure, Assembly[] serviceAssemblies, IAppHostSetupProvider pathsProvider)
        {
            // Init() is called only after the constructor has set _secure and _setupProvider,
            // because Configure() reads both during Init().
            var listener = new DynamicLongRunningAppHostHttpListener(serviceName, secure, serviceAssemblies, pathsProvider);
            listener.Init();
            return listener;
        }

         /// <summary>
        /// Application specific configuration
        /// This method should initialize any IOC resources utilized by your web 
        /// service classes.
        /// </summary>
        /// <param name="container" />
        public override void Configure(Container container)
        {
            // With no setup provider the handler factory path stays empty.
            var atRootPathPath = string.Empty;
            if ( _setupProvider != null )
                atRootPathPath = _setupProvider.HandlerFactoryPath;

            // CORS headers go on every response and allow any origin.
            SetConfig(
                new Config
                {
                    GlobalResponseHeaders =
                        {
                            { "Access-Control-Allow-Origin", "*" },
                            { "Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS" },
                            { "Access-Control-Allow-Headers", "Content-Type, Accept" },
                        },
                    ServiceStackHandlerFactoryPath = atRootPathPath
                });

            // Sessions older than half of this window are saved again with a full window. For
            // example, a session created 6 minutes ago passes the 5-minute mark and gets a new
            // 10-minute expiry.
            var _expiry = TimeSpan.FromMinutes(10);
            
            // Add the protocol extensions
            Plugins.Add(new RalmeNex.Web.Services.Common.Plugins.ProtoBufFormat());

            // Filters run in the order added, so the bypass flag is set before the session check
            // below runs.
            if ( !_secure )
            {
                this.RequestFilters.Add((req, res, obj) => {
                    req.Items.Add("BypassSecurity", true);
                });
            }

            // Only requests hosted as System.Web.HttpRequest are checked; for any other request
            // type the cast gives null and the check is skipped.
            this.RequestFilters.Add((req, res, obj) => {
                var httpReq = req.OriginalRequest as System.Web.HttpRequest;
                if ( httpReq != null )
                {
                    string hijackDetails;
                    if ( !Utilities.VerifyUniqueRequestInfo(httpReq, out hijackDetails) )
                    {
                        _log.FatalFormat("Session fixation/hijack detected; abondoning session: [{0}]", hijackDetails);
                        // Throwing here stops the request before any service code runs.
                        throw new UnauthorizedAccessException();
                    }
                }
            });

            this.ResponseFilters.Add((req, res, obj) => {
                //  NOTE: Since the ServiceStack.ServiceInterface.Auth.ServiceStackAuthPlugin.OnPreExecuteFilter
                //      method performs a RefreshSession() method call (which serves to rewrite/refresh the
                //      IAuthSession cookie), the only way to see a fresh IAuthSession.CreatedAt/LastModified
                //      date is to override the cookie value prior to the ServiceStackAuthPlugin processing the
                //      call.
                var session = req.GetSession(false);
                if ( session.CreatedAt < DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(_expiry.TotalMinutes * 0.5)) )
                {
                    req.SaveSession(session, _expiry);
                }
            });

            #region IoC Registration

            // The provider is registered before InjectDependencies, so the dependencies it adds
            // can resolve it. Without a provider, only an in-memory cache and the membership auth
            // repository are registered.
            if ( _setupProvider != null )
            {
                container.Register<IAppHostSetupProvider>(_setupProvider);
                _setupProvider.RegisterRoutes(this);
                _setupProvider.InjectDependencies(container);
            }
            else
            {
                container.Register<ICacheClient>(new MemoryCacheClient());

                container.Register<IUserAuthRepository>(c => new MembershipUserAuthRepository());
            }
            #endregion
        }
        #endregion
    }
}
