/*
 * Hosts an HTTP service endpoint inside an application domain and links it to the domain that
 * created it. Start resolves the services directory and its sibling backup, patches, audit and log
 * directories, then reads the administration configuration section. It scans the service
 * assemblies to write a manifest file and to collect stateful agent components, then starts the
 * listener with this handle as its setup provider. The Funq container, the directories, the cycle
 * event and the restart flag are static, so every handle in the domain shares them. When a
 * heartbeat frequency and a master URL are configured, a timer posts heartbeats to the master;
 * Stop disposes the timer and stops the listener.
 */
using Funq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using log4net;
using RalmeNex.Administration.Configuration;
using RalmeNex.Administration.Dto;
using ServiceStack.WebHost.Endpoints.Support;
using RalmeNex.Crypto;
using RalmeNex.Web.Services.Common;
using RalmeNex.Rpc;
using ServiceStack.Common;

namespace RalmeNex.Administration
{
    /// <summary>
    /// This handle allows HTTP access to a .NET application domain, DLL, and 
    /// all of that DLLs dependencies.  This handle supports passing events back 
    /// to the hosting application domain as well a providing events out to client
    /// applications that are sandboxed inside the handled application domain.
    /// </summary>
    public class AppHostHandle : MarshalByRefObject, IAppHostSetupProvider
    {
        /// <summary>
        /// Created only by Start, and only after both required service types are found; it stays
        /// null otherwise, which is why Stop checks it.
        /// </summary>
        private DynamicLongRunningAppHostHttpListener _host = null;
        private static ILog _log = LogManager.GetLogger(typeof(AppHostHandle));
        private bool _logRequests = false;
        /// <summary>
        /// Created unarmed in the constructor, because the callback-only Timer constructor sets an
        /// infinite due time, so no heartbeat fires until Start calls Change.
        /// </summary>
        private Timer _heartbeatTimer;
        private static int _instanceCount = 0;
        /// <summary>
        /// Created in the domain's base directory by createManifest and overwritten on every Start.
        /// </summary>
        public static readonly string ServicesManifestFileName = "ServicesManifest.txt";

        /// <summary>
        /// A null lease keeps the remoting proxy from expiring, so the handle lives as long as its
        /// domain rather than timing out between cross-domain calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs once per domain before first use. It gives TriggerCycle a logging handler, so
        /// FireTriggerCycle does not hit a null delegate when no one has subscribed. It creates the
        /// shared container and resolves the services directories, but only in a domain whose name
        /// starts with the administration prefix.
        /// </summary>
        static AppHostHandle()
        {
            TriggerCycle += (e, s) => _log.Debug("TriggerUnload default; no-op.");
            _iocContainer = new Container();
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Starting new AppHostHandle in AppDomain [{0}] from [{1}]; AppDomain.BaseDirectory: [{2}]", AppDomain.CurrentDomain.SetupInformation.ApplicationName, Assembly.GetExecutingAssembly().Location,
                    AppDomain.CurrentDomain.BaseDirectory);
            }
            // A missing services directory throws here; catching it keeps the type initializer
            // from failing, which would make the whole type unusable in this domain.
            try
            {
                // A domain with no application name also throws here, and that exception ends in
                // the same catch.
                if (AppDomain.CurrentDomain.SetupInformation.ApplicationName.StartsWith("AdministrationDomain"))
                {
                    SetServicesPaths(AppDomain.CurrentDomain.BaseDirectory);
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex);
                // not much we can do here, but log; the AppDomain that owns this instance isn't our servicing AppDomain
            }
        }

        public AppHostHandle()
        {
            _heartbeatTimer = new Timer(timerTick);
            _instanceCount++;
            if (_log.IsDebugEnabled) _log.DebugFormat("Creating AppHostHandle [{0}]", _instanceCount);
        }

        /// <summary>
        /// Set at the end of a successful Start; it stays default(DateTime) if no handle in this
        /// domain has started.
        /// </summary>
        private static DateTime _lastCycleTime;
        public static DateTime LastCycleTime
        {
            get { return AppHostHandle._lastCycleTime; }
        }

        /// <summary>
        /// Valid only after Start has parsed the base URL into the static _uri, which is null until
        /// then.
        /// </summary>
        public int HttpPort
        {
            get { return _uri.Port; }
        }

        private Configuration.AdministrationConfigurationSection _section = null;

        /// <summary>
        /// Set by Start and cleared when the next heartbeat request is built, so only the first
        /// request after a start reports Restarted = true.
        /// </summary>
        private static bool _restartedSinceLastHeartbeat = false;
        /// <summary>
        /// One container per domain, shared by all handles; GenericPerformanceTracker and
        /// doHeartbeat resolve from it through the static Container property.
        /// </summary>
        private static Funq.Container _iocContainer = null;
        public static Funq.Container Container { get { return _iocContainer; } }

        /// <summary>
        /// For a services path ending in svc, this yields siblings svc-backup, svc-patches,
        /// svc-audits and svc-logs. CreateSubdirectory accepts directories that already exist, so
        /// the second call made by Start succeeds.
        /// </summary>
        public static void SetServicesPaths(string servicesPath) 
        {
            ServicesPath = new DirectoryInfo(servicesPath);
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("ServicesPath resolved to: [{0}]", ServicesPath.FullName);
            }
            if (!ServicesPath.Exists)
            {
                // ServicesPath is already assigned when this throws, so it names the missing
                // directory while the four sibling properties keep any earlier values.
                throw new DirectoryNotFoundException(string.Format("Specified ServicesPath [{0}] does not exist; unable to start services host, administration disabled.", servicesPath));
            }

            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("ServicesPath specified: [{0}] in AppDomain [{1}]", servicesPath, AppDomain.CurrentDomain.SetupInformation.ApplicationName);
            }
            ServicesBackupPath = ServicesPath.Parent.CreateSubdirectory(string.Format("{0}-backup", ServicesPath.Name));
            ServicesPatchesPath = ServicesPath.Parent.CreateSubdirectory(string.Format("{0}-patches", ServicesPath.Name));
            ServicesAuditPath = ServicesPath.Parent.CreateSubdirectory(string.Format("{0}-audits", ServicesPath.Name));
            ServicesLogPath = ServicesPath.Parent.CreateSubdirectory(string.Format("{0}-logs", ServicesPath.Name));
        }

        private static DirectoryInfo _servicesPath = null;
        private static DirectoryInfo _servicesBackupPath = null;
        private static DirectoryInfo _servicesPatchesPath = null;
        private static DirectoryInfo _servicesAuditPath = null;
        private static DirectoryInfo _servicesLogPath = null;

        public static DirectoryInfo ServicesPath { get { return _servicesPath; } private set { _servicesPath = value; } }
        public static DirectoryInfo ServicesBackupPath { get { return _servicesBackupPath; } private set { _servicesBackupPath = value; } }
        public static DirectoryInfo ServicesPatchesPath { get { return _servicesPatchesPath; } private set { _servicesPatchesPath = value; } }
        public static DirectoryInfo ServicesAuditPath { get { return _servicesAuditPath; } private set { _servicesAuditPath = value; } }
        public static DirectoryInfo ServicesLogPath { get { return _servicesLogPath; } private set { _servicesLogPath = value; } }


        /// <summary>
        /// ReplacePathTokens swaps each placeholder for the name of its directory, not the full
        /// path.
        /// </summary>
        public static readonly string ServicesDirToken = "%servicesdir%";
        public static readonly string AuditDirToken = "%auditdir%";
        public static readonly string LogDirToken = "%logdir%";
        public static readonly string BackupDirToken = "%backupdir%";
        public static readonly string PatchesDirToken = "%patchesdir%";

        /// <summary>
        /// Event handler used by Administration service to know when to cycle a hosted AppDomain.
        /// </summary>
        public static event EventHandler TriggerCycle;

        /// <summary>
        /// Used by hosted AppDomain to trigger Administration to tear it down.  Called from the context of the AppDomain being hosted.
        /// </summary>
        public static void FireTriggerCycle()
        {
            if (_log.IsDebugEnabled) _log.DebugFormat("Firing TriggerUnload to cycle hosted AppDomain [{0}]", AppDomain.CurrentDomain.SetupInformation.ApplicationName);
            // Runs every subscribed handler synchronously on the calling thread, including each
            // handler added by Start.
            TriggerCycle(null, EventArgs.Empty);
        }

        /// <summary>
        /// Start a listener endpoint on the specified URI.
        /// </summary>
        /// <param name="triggerHandler"></param>
        /// <param name="logRequests"></param>
        public void Start(EventHandler triggerHandler, bool logRequests)
        {
            _log.InfoFormat("Starting AppHostHandle in AppDomain: [{0}] {1} logging.", AppDomain.CurrentDomain.SetupInformation.ApplicationName, logRequests ? "with" : "without");
            // The event is static and nothing here removes a handler, so each Start call adds
            // triggerHandler once more, and a cycle then reaches it once per call.
            TriggerCycle += triggerHandler;
            _logRequests = logRequests;

            // Recomputed even if the static constructor already did it, so the audit directory
            // exists before InjectDependencies reads it.
            SetServicesPaths(AppDomain.CurrentDomain.BaseDirectory);

            _section = AdministrationConfigurationSection.GetSection();

            _uri = new RalmeNex.Web.Services.Common.Uri(_section.BaseUrl);

            // need to include our base assemblies, in case they aren't in the 
            // hosted app domain config already.  Don't duplicate if already there.
            // Callback filter will also capture the manifest; use that to determine
            // which assemblies need to be listed in the ServicesManifest.txt file.
            bool foundPushFile = false;
            bool foundCycleAdminHost = false;
            List<Assembly> manifestList = new List<Assembly>();
            // Full name of a transfer DTO. The scanned assemblies must contain both this type and
            // CycleAdministrationHost, or Start throws AgentStartupException.
            const string appendTofile = "RalmeNex.Transfer.FileServer.Dto.AppendToFile";
            Type cycleHost = typeof(CycleAdministrationHost);
            Type agentComponent = typeof(IStatefulAgentComponent);
            List<Type> agentComponentTypes = new List<Type>();
            // The callback inspects each type and returns an empty method array. It only observes:
            // it records each type's assembly once, in the order first seen, sets the two required
            // flags and collects types assignable to IStatefulAgentComponent other than the
            // interface itself.
            var assemblies = RalmeNex.Web.Services.Common.Utilities.GetServiceAssemblies(t =>
            {
                if(!manifestList.Contains(t.Assembly)) manifestList.Add(t.Assembly);

                if (t.FullName.Equals(appendTofile, StringComparison.OrdinalIgnoreCase))
                {
                    foundPushFile = true;
                }
                else if (t.AssemblyQualifiedName.Equals(cycleHost.AssemblyQualifiedName, StringComparison.OrdinalIgnoreCase))
                {
                    foundCycleAdminHost = true;
                }
                if (!agentComponent.Equals(t) && agentComponent.IsAssignableFrom(t))
                {
                    try
                    {
                        if (agentComponentTypes.Contains(t))
                        {
                            _log.DebugFormat("Not adding IStatefulAgentComponent [{0}] for later initialization; already in the list.", t.FullName);
                        }
                        _log.DebugFormat("Adding IStatefulAgentComponent [{0}] for later initialization.", t.FullName);
                        agentComponentTypes.Add(t);
                    }
                    catch (System.Exception ex)
                    {
                        _log.ErrorFormat("Unable to include IStatefulAgentComponent [{0}]; {1}", t.FullName, ex);
                    }
                }
                return new System.Reflection.MethodInfo[0];
            }, new List<MethodInfo>());

            // Written before the required-type check, so the manifest is replaced even when Start
            // then throws.
            createManifest(manifestList);

            if (foundCycleAdminHost & foundPushFile)
            {
                // Passes this handle as the setup provider, so the listener can call
                // InjectDependencies and RegisterRoutes on it.
                _host = DynamicLongRunningAppHostHttpListener.Create(_section.ServiceName, _section.RequiresAuthentication, assemblies, this);
                _host.Start(_section.BaseUrl);
                if (_section == null)
                {
                    _log.Warn("Heartbeat disabled and auto-discovery; no AdministrationConfigurationSection found.");
                }
                else
                {
                    // These two checks only log; the condition below alone decides whether the
                    // timer is armed.
                    if (_section.HeartbeatFrequency <= TimeSpan.Zero)
                    {
                        _log.WarnFormat("Heartbeat and auto-discovery disabled; heartbeatFrequency == [{0}]", _section.HeartbeatFrequency);
                    }
                    else if (_section.MasterUrl.IsNullOrEmpty())
                    {
                        _log.Warn("Heartbeat disabled; no masterUrl to target for heartbeat messages.");
                    }
                    // The resolver is optional: without one, getLocalId returns an empty string
                    // and heartbeats carry an empty LocalId.
                    if (_section.LocalIdResolverType.IsNullOrEmpty())
                    {
                        if (_log.IsInfoEnabled) _log.InfoFormat("Auto-discovery of this agent is impossible; no localIdResolverType supplied.");
                    }
                    else
                    {
                        // Type.GetType finds a type outside this assembly and mscorlib only by its
                        // assembly-qualified name, so the configured value needs to include the
                        // assembly.
                        Type localIdResolverType = Type.GetType(_section.LocalIdResolverType);
                        if (localIdResolverType == null)
                        {
                            if (_log.IsWarnEnabled) _log.WarnFormat("Auto-discovery of this agent is impossible; unable to locate specified local ID resolver type: [{0}].", _section.LocalIdResolverType);
                        }
                        else
                        {
                            // The as cast yields null when the type does not implement
                            // IAdministrationIdResolver; that null is still passed to Register,
                            // and getLocalId then returns empty.
                            _localIdResolver = Activator.CreateInstance(localIdResolverType) as IAdministrationIdResolver;
                            if (_log.IsDebugEnabled) _log.DebugFormat("Registering [{0}] as IAdministrationIdResolver in IOC container", localIdResolverType.FullName);
                            if (_localIdResolver == null) _log.WarnFormat("Attempt to register [{0}] as IAdministrationIdResolver in IOC container, but the object is null.", localIdResolverType.FullName);
                            _iocContainer.Register(localIdResolverType, _localIdResolver);
                        }
                    }
                    // Armed only when enabled: a zero frequency would still send one heartbeat, a
                    // negative one fails the start, and no masterUrl leaves nothing to post to.
                    if (_section.HeartbeatFrequency > TimeSpan.Zero && !_section.MasterUrl.IsNullOrEmpty())
                    {
                        _log.DebugFormat("Starting heartbeat timer on [{0}] frequency.", _section.HeartbeatFrequency);
                        // The first heartbeat comes after 10 seconds, then one per frequency; with
                        // a one-minute frequency, heartbeats go out at 10 s, 70 s, 130 s and so
                        // on.
                        _heartbeatTimer.Change(TimeSpan.FromSeconds(10), _section.HeartbeatFrequency);
                    }
                }

                if (_log.IsDebugEnabled)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(string.Format("Found [{0}] IStatefulAgentComponent implementations: ", agentComponentTypes.Count));
                    foreach (Type type in agentComponentTypes)
                    {
                        sb.AppendLine(string.Format("\t{0}", type.FullName));
                    }
                    _log.Debug(sb.ToString());
                }
                // Each component is built with its parameterless constructor and started before it
                // is registered. A failure in either step is logged and leaves that type
                // unregistered, while the remaining types still run.
                foreach (Type type in agentComponentTypes)
                {
                    try
                    {
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat("Activating IStatefulAgentcompoenent instance of [{0}].", type.FullName);
                        }
                        var instance = Activator.CreateInstance(type);
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat("Starting IStatefulAgentComponent [{0}].", type.FullName);
                        }
                        ((IStatefulAgentComponent)instance).Start();
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat("Finally registering IStatefulAgentComponent [{0}] to IoC container.", type.FullName);
                        }
                        _iocContainer.Register(type, instance);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorFormat("Failed to register [{0}]: {1}", type.FullName, ex);
                    }
                }
                // Only a start that gets this far updates LastCycleTime and marks the next
                // heartbeat as a restart.
                _lastCycleTime = DateTime.Now;
                _restartedSinceLastHeartbeat = true;
            }
            else
            {
                throw new AgentStartupException("Cannot start internal AppDomain for agent; basic services were not found.");
            }
        }

        

        private static string[] getRemainingTokens(string s)
        {
            s = " " + s;
            var array = s.Split(new char[] { '%' });
            List<string> tokens = new List<string>();
            for (int i = 1; i < array.Length; i += 2)
            {
                tokens.Add(array[i]);
            }
            return tokens.ToArray();
        }

        /// <summary>
        /// The timer is disposed rather than paused and is never recreated, so a later Start on
        /// this handle would hit the disposed timer when it arms heartbeats.
        /// </summary>
        public void Stop()
        {
            if(_heartbeatTimer != null) _heartbeatTimer.Dispose();
            if(_host != null) _host.Stop();
        }

        /// <summary>
        /// Static, so the last Start in the domain decides the port that every handle reports.
        /// </summary>
        private static RalmeNex.Web.Services.Common.Uri _uri = null;

        public string HandlerFactoryPath
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Requires SetServicesPaths to have run first, since it reads the audit directory. The key
        /// set goes both into the listener's container and into the shared static one, where
        /// doHeartbeat looks it up.
        /// </summary>
        public void InjectDependencies(Funq.Container container)
        {
            RalmeNex.Rpc.AuditableRequest.AuditPath = _servicesAuditPath.FullName;
            container.Register<KeySet>(RalmeNex.Crypto.ServiceLocator.KeySet);
            _iocContainer.Register<KeySet>(RalmeNex.Crypto.ServiceLocator.KeySet);
        }

        public string ModulesSubdirectory
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Adds the plugin that times responses; it looks up its tracker in the static Container.
        /// </summary>
        public void RegisterRoutes(HttpListenerBase host)
        {
            host.Plugins.Add(new GenericPerformanceTracker());
        }

        public string RootSubdirectory
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Inserts directory names, not full paths: with a services directory named svc,
        /// "%logdir%\app.log" becomes "svc-logs\app.log". Replace is case-sensitive, so "%LOGDIR%"
        /// is left as it is. The directories must already be set.
        /// </summary>
        public static string ReplacePathTokens(string value)
        {
            value = value.Replace(ServicesDirToken, ServicesPath.Name);
            value = value.Replace(BackupDirToken, ServicesBackupPath.Name);
            value = value.Replace(AuditDirToken, ServicesAuditPath.Name);
            value = value.Replace(LogDirToken, ServicesLogPath.Name);
            value = value.Replace(PatchesDirToken, ServicesPatchesPath.Name);

            return value;
        }

        /// <summary>
        /// Wraps the callback-based PostAsync in a TaskCompletionSource, so the success and error
        /// callbacks become one awaitable task.
        /// </summary>
        private async System.Threading.Tasks.Task<HeartbeatResponse> doHeartbeat()
        {
            ServiceStack.ServiceClient.Web.JsonServiceClient client = new ServiceStack.ServiceClient.Web.JsonServiceClient(_section.MasterUrl);
            System.Threading.Tasks.TaskCompletionSource<HeartbeatResponse> tcs = new System.Threading.Tasks.TaskCompletionSource<HeartbeatResponse>();
            Heartbeat request = new Heartbeat();
            // The flag is read and cleared before the post, so a post that fails still uses up the
            // restart notice.
            request.Restarted = _restartedSinceLastHeartbeat;
            _restartedSinceLastHeartbeat = false;
            request.HeartbeatFrequency = _section.HeartbeatFrequency;
            request.NetworkAddress = _section.BaseUrl;
            request.LocalId = this.getLocalId();
            // TryResolve gives null when InjectDependencies has not registered a key set; the
            // heartbeat is then sent without a PublicKeyHash.
            var ks = _iocContainer.TryResolve<KeySet>();
            if (ks != null)
            {
                request.PublicKeyHash = ks.PublicKeyHash;
            }
            client.PostAsync(request, (response) =>
            {
                tcs.SetResult((HeartbeatResponse)response);
            }, (response, e) =>
            {
                tcs.SetException(e);
            });
            await tcs.Task;
            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }
            else if (tcs.Task.IsCanceled)
            {
                throw new System.Threading.Tasks.TaskCanceledException();
            }
            else if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result as HeartbeatResponse;
                if (response != null)
                {
                    // Any ErrorCode other than "0" becomes an exception that carries the master's
                    // message, so timerTick logs it.
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }
            }
            return tcs.Task.Result;
        }

        private IAdministrationIdResolver _localIdResolver = null;
        private string getLocalId()
        {
            // Empty when no resolver was configured or when the configured type did not implement
            // the interface.
            if(_localIdResolver == null) return String.Empty;
            return _localIdResolver.DetermineLocalId();
        }

        /// <summary>
        /// Runs on a thread-pool thread and blocks it until the post finishes. Wait wraps failures
        /// in AggregateException, which the catch logs, so no exception escapes the timer callback.
        /// A tick can overlap the previous one when a post takes longer than the frequency.
        /// </summary>
        private void timerTick(object state)
        {
            try
            {
                var task = doHeartbeat();
                task.Wait();
                if (task.IsFaulted)
                {
                    _log.Error("Failure while sending heartbeat: ", task.Exception.InnerException);
                }
            }
            catch (Exception e)
            {
                _log.Error("Failure while sending heartbeat: ", e);
            }
        }

        private string getSpaces(string fileName, string version)
        {
            return "".PadLeft(80 - fileName.Length - version.Length);
        }

        /// <summary>
        /// Overwrites the manifest on each call. Each assembly gets one line with its file name and
        /// its file version, or n/a when the file has no version resource.
        /// </summary>
        private void createManifest(List<Assembly> manifestList)
        {
            bool skipFirstTime = false;
            using (var manifest = File.CreateText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServicesManifestFileName)))
            {
                // The doubled braces are format escapes for literal braces; the timestamp uses
                // local time.
                manifest.WriteLine("{{'created':'{0}','files':[", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
                foreach (var assembly in manifestList)
                {
                    FileInfo fileInfo = new FileInfo(assembly.Location);
                    System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                    var version = myFileVersionInfo.FileVersion == null ? "n/a" : myFileVersionInfo.FileVersion;
                    manifest.WriteLine("          {{'name': '{0}', 'version': '{1}'}}{2}", 
                        fileInfo.Name, version, skipFirstTime ? "" : ", ");
                    skipFirstTime = false;
                }
                manifest.WriteLine("]}");
            }
        }

    }
}
