/*
 * Subscribes to NCR_UA_Event WMI events and forwards each parsed one to the master service as a
 * NotifyAptraEvent request. Start loads the configuration, resolves the local-ID resolver from the
 * container, and then starts the watcher. Each arriving event is turned into XML text, parsed by
 * AptraEvent.Parse, and posted over HTTP. All state is static, so the public static
 * NotifyAptraEvent works only after a successful Start.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Threading.Tasks;

using log4net;
using ServiceStack.ServiceClient.Web;

using RalmeNex.Administration.Configuration;
using RalmeNex.Administration.NcrAtm.Dto;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Administration.NcrAtm
{
    public class NcrWmiEventListener : IStatefulAgentComponent, IDisposable
    {
        private static ILog _log = LogManager.GetLogger(typeof(NcrWmiEventListener));
        /// <summary>
        /// Static fields are shared by every instance, so a second listener would replace the first
        /// one's watcher.
        /// </summary>
        private static ManagementEventWatcher _eventWatcher;
        private static AdministrationConfigurationSection _section;
        private static IAdministrationIdResolver _idResolver;

        public void Start()
        {
            try
            {
                _section = AdministrationConfigurationSection.GetSection();
                // Type.GetType needs a name it can resolve, typically an assembly-qualified name
                // for types outside this assembly. A null result is turned into an exception.
                var t = Type.GetType(_section.LocalIdResolverType);
                if (t == null)
                {
                    // helps catch misconfigured agents
                    throw new Exception(string.Format("Cannot determine local ID due to inability to determine IAdministrationIdResolver type from configuration; given [{0}]", _section.LocalIdResolverType));
                }
                var resolver = AppHostHandle.Container.TryResolve(t);
                if (resolver == null)
                {
                    // helps catch simple typos, i.e. type in config not registered in Funq
                    throw new Exception(string.Format("Cannot determine local ID due to inability to resolve IAdministrationIdResolver instance from AppHostHandle.Container; given [{0}]", t.FullName));
                }
                _idResolver = (resolver as IAdministrationIdResolver);
                if (_idResolver == null)
                {
                    // helps catch simple typos, i.e. type in config ended up resolving something other than IAdministrationIdResolver
                    throw new Exception(string.Format("Cannot determine local ID due to inability to cast configured type as IAdministrationIdResolver; given [{0}]", resolver.GetType().FullName));
                }
                WqlEventQuery query = new WqlEventQuery("SELECT * FROM NCR_UA_Event");
                _eventWatcher = new ManagementEventWatcher(query);
                _eventWatcher.EventArrived += new EventArrivedEventHandler(handleEvent);
                _eventWatcher.Start();
                _log.Debug("Waiting for a NCR_UA_Event event...");
            }
            catch (Exception ex)
            {
                // Setup failures stop here without rethrowing, so the agent keeps running but no
                // events are watched or forwarded.
                _log.Error("Failed to start NcrWmiEventListener; no forwarding will take place.", ex);
            }
        }
        public void Dispose()
        {
            if (_log != null && _log.IsDebugEnabled) _log.Debug("Disposing of NcrWmiEventListener.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        void handleEvent(object sender, EventArrivedEventArgs e)
        {
            // WmiDtd20 gives the INSTANCE/PROPERTY XML layout that AptraEvent.Parse queries with
            // XPath.
            var evt = e.NewEvent.GetText(TextFormat.WmiDtd20);
            if (_log.IsDebugEnabled) _log.DebugFormat("NCR_UA_Event event occurred: [{0}].", evt);

            try
            {
                var t = forwardEvent(evt);
                // Waiting keeps the WMI callback blocked until the post has finished, so events
                // from this watcher are forwarded one at a time.
                t.Wait();
                if (t.IsFaulted)
                {
                    _log.Error("Failure while forwarding APTRA event: ", t.Exception);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failure while forwarding APTRA event: ", ex);
            }
        }
        async Task<NotifyAptraEventResponse> forwardEvent(string evt)
        {
            AptraEvent e = AptraEvent.Parse(evt);
            if (e == null)
            {
                // Unparseable or ignored events get an empty response, so they never count as a
                // forwarding failure.
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Ignoring APTRA event: [{0}]", evt);
                }
                return new NotifyAptraEventResponse();
            }
            Task<NotifyAptraEventResponse> t = NotifyAptraEvent(e);
            return t.Result;
        }
        public static async Task<NotifyAptraEventResponse> NotifyAptraEvent(AptraEvent e)
        {
            // Each call makes a new client for the configured master URL and reads the local ID
            // again.
            JsonServiceClient client = new JsonServiceClient(_section.MasterUrl);
            var tcs = new TaskCompletionSource<NotifyAptraEventResponse>();

            NotifyAptraEvent request = new NotifyAptraEvent();
            request.AgentLocalId = _idResolver.DetermineLocalId();
            request.Event = e;
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Forwarding APTRA event to {0}: {1}", _section.MasterUrl, e.ToString());
            }
            // PostAsync reports through callbacks, so the TaskCompletionSource turns the success
            // or error callback into a task that can be awaited.
            client.PostAsync(
                request,
                (NotifyAptraEventResponse response) =>
                {
                    tcs.SetResult(response);
                },
                (NotifyAptraEventResponse response, Exception ex) =>
                {
                    tcs.SetException(ex);
                }
            );
            await tcs.Task;
            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }
            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }
            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;
                if (response != null)
                {
                    // A completed response can still be an error: any ErrorCode other than "0"
                    // becomes an exception that carries the master's message.
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception(string.Format("From master: {0}", response.ResponseStatus.Message));
                    }
                }
            }
            return tcs.Task.Result;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _log.Debug("Stopping all NCR WMI event watchers and unwiring handlers.");
                if (_eventWatcher != null)
                {
                    _eventWatcher.Stop();
                    // Removing a new delegate works because delegates compare equal when their
                    // target and method match.
                    _eventWatcher.EventArrived -= new EventArrivedEventHandler(handleEvent);
                }
            }
        }
    }
}
