/*
 * ServiceStack plugin that adds a response filter to an HttpListenerBase host to record timings.
 * For each response DTO derived from Response, the filter resolves
 * AdministrationPerformanceTracker from AppHostHandle's static container. It then passes the
 * tracker the response type and the span of the response's timing trail.
 */
using log4net;
using RalmeNex.Rpc;
using ServiceStack.ServiceHost;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Support;

namespace RalmeNex.Administration
{
    public class GenericPerformanceTracker : IPlugin
    {
        private static ILog _log = LogManager.GetLogger(typeof(GenericPerformanceTracker));
        private HttpListenerBase _host = null;

        public void Register(IAppHost appHost) {
            // Any other kind of IAppHost is only logged, and no timing is collected for it.
            _host = appHost as HttpListenerBase;

            if (_host == null)
            {
                _log.WarnFormat("Unable to register GenericPerformanceTracker; registering host type if [{0}]", appHost.GetType().FullName);
            }
            else
            {
                _host.ResponseFilters.Add(this.interceptResponse);
            }
        }

        private void InterceptRequest(IHttpRequest request, IHttpResponse response, object dto)
        {
        }

        private void interceptResponse(IHttpRequest request, IHttpResponse response, object dto)
        {
            // DTOs that do not derive from Response pass through without being tracked.
            Response responseDto = dto as Response;
            if (responseDto != null)
            {
                AdministrationPerformanceTracker tracker = AppHostHandle.Container.Resolve<AdministrationPerformanceTracker>();
                if (tracker == null)
                {
                    _log.Warn("Not tracking performance; unable to locate AdministrationPerformanceTracker in the AppHostHandle.Container.");
                }
                else
                {
                    tracker.Track(responseDto.GetType(), responseDto.CallingContext.TimingTrail.Span);
                }
            }
        }
    }
}
