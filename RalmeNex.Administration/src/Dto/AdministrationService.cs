using System;
using System.IO;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using log4net;
using RalmeNex.Rpc;
using ServiceStack.ServiceInterface;

namespace RalmeNex.Administration.Dto
{
    /// <summary>
    /// The administration agent's own endpoints: what it hosts, how fast it answers, recycling its
    /// AppDomain, running a process and starting a Windows service. As in the hosted plug-ins, each
    /// action audits through its request and reports errors in its response instead of throwing them.
    /// </summary>
    public class AdministrationService : Service
    {
        private static ILog _log = LogManager.GetLogger(typeof(AdministrationService));

        public object Post(AdministrationServiceInfo request)
        {
            var response = RalmeNex.Rpc.Response.Start<AdministrationServiceInfoResponse>(request, AdministrationServiceInfoResponse.Create);
            try
            {
                request.AuditActivityAsync("Retrieving administration service info.");
                response.Info.ServicesPath = AppHostHandle.ServicesPath.FullName;
                response.Info.ServicesBackupPath = AppHostHandle.ServicesBackupPath.FullName;
                response.Info.ServicesPatchesPath = AppHostHandle.ServicesPatchesPath.FullName;
                // The current backup, and the earlier ones kept under its name plus a time stamp.
                response.Info.AvailableBackups = AppHostHandle.ServicesBackupPath.Parent
                    .GetDirectories(AppHostHandle.ServicesBackupPath.Name + "*")
                    .Select(d => d.FullName).OrderBy(n => n).ToArray();
                var manifest = Path.Combine(AppHostHandle.ServicesPath.FullName, AppHostHandle.ServicesManifestFileName);
                response.Info.CurrentManifest = File.Exists(manifest) ? File.ReadAllText(manifest) : null;
                response.Info.LastCycleTime = AppHostHandle.LastCycleTime;
                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Retrieving administration service info failed: {0}", ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }

        public object Get(AdministrationServiceInfo request)
        {
            return Post(request);
        }

        public object Post(AdministrationServicePerfStats request)
        {
            var response = RalmeNex.Rpc.Response.Start<AdministrationServicePerfStatsResponse>(request, AdministrationServicePerfStatsResponse.Create);
            try
            {
                var tracker = AppHostHandle.Container.Resolve<AdministrationPerformanceTracker>();
                foreach (var metric in tracker.PerformanceMetrics.ToArray())
                {
                    response.PerformanceMetrics[metric.Key.FullName] = metric.Value;
                }
                response.End();
            }
            catch (Exception ex)
            {
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }

        public object Get(AdministrationServicePerfStats request)
        {
            return Post(request);
        }

        public object Post(CycleAdministrationHost request)
        {
            var response = RalmeNex.Rpc.Response.Start<CycleAdministrationHostResponse>(request, CycleAdministrationHostResponse.Create);
            try
            {
                request.AuditActivityAsync("Cycling the administration host.");
                // Fired after this reply has gone out: the cycle stops this listener, then unloads its domain.
                System.Threading.Tasks.Task.Delay(250).ContinueWith(t => AppHostHandle.FireTriggerCycle());
                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Cycling the administration host failed: {0}", ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }

        public object Post(InvokeProcess request)
        {
            var response = RalmeNex.Rpc.Response.Start<InvokeProcessResponse>(request, InvokeProcessResponse.Create);
            try
            {
                request.AuditActivityAsync("Invoking [{0} {1}].", request.FileName, request.Arguments);
                SecureString password = null;
                if (request.Password != null)
                {
                    password = new SecureString();
                    foreach (char c in request.Password) password.AppendChar(c);
                }
                var result = AsyncProcess.Invoke(request.FileName, request.Arguments, request.UserName, password).Result;
                response.ExitCode = result.ExitCode;
                response.StdOut = result.StdOut;
                response.StdErr = result.StdErr;
                request.AuditActivityAsync("Invoking [{0} {1}] complete: ExitCode = {2}{3}.", request.FileName, request.Arguments,
                    result.ExitCode, result.TimedOut ? " (TIMED OUT!)" : string.Empty);
                if (result.TimedOut)
                    response.End(-1, string.Format("[{0}] timed out after [{1}].", request.FileName, result.ProcessTimeout));
                else
                    response.End();
            }
            catch (Exception ex)
            {
                var error = ex is AggregateException ? ex.InnerException : ex;
                request.AuditActivityAsync("Invoking [{0} {1}] failed: {2}", request.FileName, request.Arguments, error.Message);
                response.End(error);
                _log.Error(error);
            }
            return response;
        }

        public object Post(StartService request)
        {
            var response = RalmeNex.Rpc.Response.Start<StartServiceResponse>(request, StartServiceResponse.Create);
            try
            {
                request.AuditActivityAsync("Starting service [{0}].", request.ServiceName);
                using (var controller = new ServiceController(request.ServiceName))
                {
                    controller.Start();
                    if (request.TimeoutSeconds > 0)
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(request.TimeoutSeconds));
                }
                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Starting service [{0}] failed: {1}", request.ServiceName, ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }
    }
}
