/*
 * Serves ATM administration requests: it reads installed product versions from the registry, runs
 * batch scripts that reboot or lock the ATM, and queries WMI for application state tables. Every
 * handler follows one pattern. It starts a typed RPC response from the request, audits the
 * activity and does the work. On success it ends the response; on any exception it audits the
 * failure, ends the response with the exception, logs it and still returns the response. The
 * script handlers write their embedded script text to the services directory the first time, then
 * run it through AsyncProcess and block until it finishes. Each Get handler simply forwards to the
 * matching Post.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using RalmeNex.Rpc;
using log4net;
using Microsoft.Win32;
using ServiceStack.Common.Web;
using ServiceStack.Configuration;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;
using ServiceStack.WebHost.Endpoints;
using RalmeNex.Administration.Framework;

namespace RalmeNex.Administration.NcrAtm.Dto
{
    /// <summary>
    /// ServiceStack picks a handler by HTTP verb and request DTO type, so each request type here
    /// has a Post with the logic and a Get that forwards to it.
    /// </summary>
    public class NcrService : Service
    {
        /// <summary>
        /// One logger shared by all handlers for debug traces and errors. Auditing goes through the
        /// request instead.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(NcrService));

        /// <summary>
        /// File names only; each is combined with AppHostHandle.ServicesPath to find or create the
        /// script on disk.
        /// </summary>
        private const string NcrRebootScript = "ncrreboot.bat";
        private const string NcrLockScript = "ncrlock.bat";
        private const string NcrUnlockScript = "ncrunlock.bat";

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE, as Registry.LocalMachine.OpenSubKey expects. RootKey is
        /// the same location as a full path and appears only in the not-found error message.
        /// </summary>
        private const string SubKey = @"Software\NCR Americas PS\Products";
        private const string RootKey = @"HKEY_LOCAL_MACHINE\Software\NCR Americas PS\Products\";

        /// <summary>
        /// Full paths that begin with the hive name, which is the form Registry.GetValue needs for
        /// its key argument.
        /// </summary>
        private const string CD1MUPKey = @"HKEY_LOCAL_MACHINE\Software\NCR Americas PS\Products\Common-CD1-PX-MUP";
        private const string CUPKey = @"HKEY_LOCAL_MACHINE\Software\NCR Americas PS\Products\StandardBase-CUP-StandardInterface-Base";
        private const string CD2MUPKey = @"HKEY_LOCAL_MACHINE\Software\NCR Americas PS\Products\StandardBase-CD2-MUP";

        /// <summary>
        /// Value names read from every product key, both the three fixed ones and each enumerated
        /// subkey.
        /// </summary>
        private const string VersionKey = "Version";
        private const string BuildKey = "Build";
        private const string InstallDateKey = "InstallDate";
        private const string InstallTimeKey = "InstallTime";

        /// <summary>
        /// The reboot script locks consumer then supervisor, appends the date, time and a note to a
        /// log file, runs the reset, then releases supervisor then consumer. Locking comes before
        /// the reset and releasing after it, so the steps bracket the reset.
        /// </summary>
        private const string Rebootscript = @"@ECHO OFF
ECHO REBOOTING ATM...

cd C:\""Program Files""\""NCR APTRA""\""SM Primitives""\

ECHO Locking Consumer...
REM SMLockConsumer: 
SSTManage.exe /LC snmputil 900000

ECHO Locking Supervisor...
REM SMLockSupervisor: 
SSTManage.exe /LS snmputil 900000

date /T >> C:\FTAgent\Data\snmputil.log
time /T >> C:\FTAgent\Data\snmputil.log
ECHO Reboot, An exit code of 0 for SSTManage = SUCCESS >> C:\FTAgent\Data\snmputil.log

REM SMReset: 
ECHO RSU 30000...
SSTManage.exe /RSU 30000 >> C:\FTAgent\Data\snmputil.log

ECHO Releasing Supervisor...
REM SMReleaseSupervisor: 
SSTManage.exe /RS snmputil

ECHO Releasing Consumer...
REM SMReleaseConsumer: 
SSTManage.exe /RC snmputil

ECHO Reboot script done.
";
        /// <summary>
        /// Only the two lock steps of the reboot script, with the same arguments; the ATM is left
        /// locked.
        /// </summary>
        private const string Lockscript = @"@ECHO OFF
ECHO LOCKING ATM...

cd C:\""Program Files""\""NCR APTRA""\""SM Primitives""\

ECHO Locking Consumer...
REM SMLockConsumer: 
SSTManage.exe /LC snmputil 900000

ECHO Locking Supervisor...
REM SMLockSupervisor: 
SSTManage.exe /LS snmputil 900000

ECHO Locking script done.
";
        /// <summary>
        /// Releases in the reverse of the lock order: supervisor first, then consumer.
        /// </summary>
        private const string Unlockscript = @"@ECHO OFF
ECHO LOCKING ATM...

cd C:\""Program Files""\""NCR APTRA""\""SM Primitives""\

ECHO Releasing Supervisor...
REM SMReleaseSupervisor: 
SSTManage.exe /RS snmputil

ECHO Releasing Consumer...
REM SMReleaseConsumer: 
SSTManage.exe /RC snmputil

ECHO Unlocking script done.
";
        /// <summary>
        /// Fills the three fixed product slots first, then adds one entry per subkey of the
        /// products key. A product can therefore appear both in a fixed slot and in ProductInfos.
        /// </summary>
        public object Post(SoftwareVersionInfo request)
        {
            // The response is created up front so that both the success path and the catch block
            // can end the same object.
            var response = RalmeNex.Rpc.Response.Start<SoftwareVersionInfoResponse>(request, SoftwareVersionInfoResponse.Create);
            var cmdLine = string.Empty;

            try
            {
                request.AuditActivityAsync("Retrieving software version info.");
                // Registry.GetValue returns the "Unknown" default when the key exists but the
                // named value does not.
                response.CD1MUP.Version = (Registry.GetValue(CD1MUPKey, VersionKey, "Unknown").ToString());
                response.CD1MUP.Build = (Registry.GetValue(CD1MUPKey, BuildKey, "Unknown").ToString());
                response.CD1MUP.InstallDate = (Registry.GetValue(CD1MUPKey, InstallDateKey, "Unknown").ToString());
                response.CD1MUP.InstallTime = (Registry.GetValue(CD1MUPKey, InstallTimeKey, "Unknown").ToString());

                response.CUP.Version = (Registry.GetValue(CUPKey, VersionKey, "Unknown").ToString());
                response.CUP.Build = (Registry.GetValue(CUPKey, BuildKey, "Unknown").ToString());
                response.CUP.InstallDate = (Registry.GetValue(CUPKey, InstallDateKey, "Unknown").ToString());
                response.CUP.InstallTime = (Registry.GetValue(CUPKey, InstallTimeKey, "Unknown").ToString());

                response.CD2MUP.Version = (Registry.GetValue(CD2MUPKey, VersionKey, "Unknown").ToString());
                response.CD2MUP.Build = (Registry.GetValue(CD2MUPKey, BuildKey, "Unknown").ToString());
                response.CD2MUP.InstallDate = (Registry.GetValue(CD2MUPKey, InstallDateKey, "Unknown").ToString());
                response.CD2MUP.InstallTime = (Registry.GetValue(CD2MUPKey, InstallTimeKey, "Unknown").ToString());

                // Opened read-only. Each subkey name becomes the key of its entry in ProductInfos.
                var root = Registry.LocalMachine.OpenSubKey(SubKey);
                if (root == null)
                {
                    // Throwing sends control to the catch, which ends the response with this
                    // error. The fixed slots already filled stay on the response.
                    throw new InvalidOperationException(
                        string.Format("Unable to find NCR products registry key: [{0}]", RootKey));
                }
                foreach (var subKey in root.GetSubKeyNames())
                {
                    var key = root.OpenSubKey(subKey);
                    // A subkey that is listed but cannot be opened is only logged at debug level
                    // and skipped, so it never fails the request.
                    if (key == null)
                    {
                        _log.DebugFormat("Unable to open sub key [{0}]::[{1}]", root.Name, subKey);
                    }
                    else
                    {
                        _log.DebugFormat("Opened sub key [{0}]::[{1}]", root.Name, subKey);
                        SoftwareVersion info = new SoftwareVersion();

                        // A missing value yields the "?" default. Convert.ToString turns whatever
                        // type the registry holds into text.
                        info.Version = Convert.ToString(key.GetValue(VersionKey, "?"));
                        info.Build = Convert.ToString(key.GetValue(BuildKey, "?"));
                        info.InstallDate = Convert.ToString(key.GetValue(InstallDateKey, "?"));
                        info.InstallTime = Convert.ToString(key.GetValue(InstallTimeKey, "?"));

                        response.ProductInfos.Add(subKey, info);
                    }
                }
                // Reached only after every subkey has been read.
                response.End();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; callers learn of the failure only through the
                // ended response.
                request.AuditActivityAsync("Retrieving software version info failed: {0}", ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Same behavior for GET as for POST.
        /// </summary>
        public object Get(SoftwareVersionInfo request)
        {
            return Post(request);
        }

        /// <summary>
        /// Runs the reboot script and reports its exit code, output and timeout state on the
        /// response.
        /// </summary>
        public object Post(RebootAtm request)
        {
            var response = RalmeNex.Rpc.Response.Start<RebootAtmResponse>(request, RebootAtmResponse.Create);
            var cmdLine = string.Empty;

            try
            {
                cmdLine = Path.Combine(AppHostHandle.ServicesPath.FullName, NcrRebootScript);

                // An existing file is never overwritten, so a script already on disk is run
                // instead of the embedded text.
                if (!File.Exists(cmdLine))
                {
                    File.WriteAllText(cmdLine, Rebootscript);
                }

                request.AuditActivityAsync("Initiating reboot of ATM");

                // Same arguments as the lock handler; result.ProcessTimeout is what the timeout
                // message reports.
                var rebootTask = AsyncProcess.Invoke(cmdLine, null, null, null, 1200000, 120000);
                // Blocks the request thread until the script finishes. Task.Wait rethrows a
                // faulted or canceled task's exception wrapped in an AggregateException, which
                // lands in the catch.
                rebootTask.Wait();

                if (rebootTask.IsCanceled)
                {
                    throw new TaskCanceledException("The reboot task was unexpectedly canceled.");
                }
                if (rebootTask.IsFaulted)
                {
                    throw rebootTask.Exception;
                }
                // Only this branch copies the results and ends the response.
                if (rebootTask.IsCompleted)
                {
                    var result = rebootTask.Result;
                    response.ExitCode = result.ExitCode;
                    response.StdOut = result.StdOut;
                    response.StdErr = result.StdErr;
                    ((RalmeNex.Rpc.Response)response).ProcessStatus.Code = response.ExitCode;
                    // Timeout wins over the exit code. If the script did not time out, an exit
                    // code of 0 uses StdOut as the message and any other code, for example 1, uses
                    // StdErr.
                    if (rebootTask.Result.TimedOut)
                    {
                        ((RalmeNex.Rpc.Response)response).ProcessStatus.Message =
                            string.Format(
                                "Attempt to reboot ATM timed out after [{0}] ms; stdout was{1} closed, stderr was{2} closed.",
                                result.ProcessTimeout, 
                                result.StdOutClosed ? string.Empty : " not",
                                result.StdErrClosed ? string.Empty : " not");
                    }
                    else if (response.ExitCode == 0)
                    {
                        ((RalmeNex.Rpc.Response)response).ProcessStatus.Message = response.StdOut;
                    }
                    else
                    {
                        ((RalmeNex.Rpc.Response)response).ProcessStatus.Message = response.StdErr;
                    }

                    // The stream flags fill the trailing words: StdOutClosed true and StdErrClosed
                    // false give "stdout was closed, stderr was not closed." A timeout adds "
                    // (TIMED OUT!)".
                    var completeMessage =
                        string.Format(
                            "Reboot ATM: [{0} {1}] complete: ExitCode = {2}, StdOut: {3}, StdErr: {4}; {5} stdout was{6} closed, stderr was{7} closed.",
                            cmdLine, string.Empty, response.ExitCode, response.StdOut, response.StdErr,
                            result.TimedOut ? " (TIMED OUT!)" : string.Empty,
                            result.StdOutClosed ? string.Empty : " not",
                            result.StdErrClosed ? string.Empty : " not");

                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(completeMessage);
                    }

                    // Audited whatever the log level, so the full outcome is recorded even when
                    // debug logging is off.
                    request.AuditActivityAsync(completeMessage);
                    ((RalmeNex.Rpc.Response)response).End();
                }
            }
            catch (Exception ex)
            {
                // The audit carries only the exception message; the full exception goes to the
                // error log.
                request.AuditActivityAsync("Initiating reboot of ATM failed: {0}", ex.Message);
                ((RalmeNex.Rpc.Response)response).End(ex);
                _log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Same behavior for GET as for POST.
        /// </summary>
        public object Get(RebootAtm request)
        {
            return Post(request);
        }

        /// <summary>
        /// Makes two passes over the NCR_UA_Application instances in root\CIMV2. The first collects
        /// every ApplicationId; the second asks each instance for its state table, then for the
        /// states behind each table name.
        /// </summary>
        public object Post(QueryWmi request)
        {
            var response = RalmeNex.Rpc.Response.Start<QueryWmiResponse>(request, QueryWmiResponse.Create);
            var cmdLine = string.Empty;

            try
            {
                request.AuditActivityAsync("Querying WMI for ATM information.");

                var queryString = "SELECT * FROM NCR_UA_Application";
                var query = new ManagementObjectSearcher("root\\CIMV2", queryString);
                // The same result collection is enumerated by both loops below.
                var queryObjs = query.Get();
                _log.DebugFormat("{0} returned [{1}] objects.", queryString, queryObjs.Count);
                string uiApp = "";

                foreach (ManagementObject queryObj in queryObjs)
                {
                    _log.DebugFormat("queryObj type: {0}", queryObj.GetType().FullName);
                    uiApp = queryObj["ApplicationId"].ToString();
                    _log.DebugFormat("Found NCR UI Application: {0}", uiApp);

                    response.WmiObjects.Add(uiApp);
                }

                foreach (ManagementObject queryObj in queryObjs)
                {
                    uiApp = queryObj["ApplicationId"].ToString();
                    // GetMethodParameters returns the input parameter object for the WMI method.
                    // InvokeMethod returns its output object, whose Names property holds the table
                    // entries.
                    ManagementBaseObject inParams = queryObj.GetMethodParameters("QueryStateTable");
                    var outParams = queryObj.InvokeMethod("QueryStateTable", inParams, null);
                    object outNames = outParams["Names"];

                    _log.DebugFormat("Retrieved QueryStateTable for {0}.  ReturnCode: {1}, Names: {2}",
                        uiApp, outParams["ReturnValue"], outNames);
                    // Only a string array is processed; any other type is logged by name and that
                    // application contributes no table or states.
                    if (outNames is string[])
                    {
                        string[] names = outNames as string[];

                        // One input object serves every QueryState call below; only its Name
                        // property changes per iteration.
                        inParams = queryObj.GetMethodParameters("QueryState"); 
                        // Every table name is added to StateTable before any state is queried, so
                        // StateTable lists all names even when a later QueryState fails.
                        foreach (string name in names)
                        {
                            _log.DebugFormat("Found QueryStateTable entry for {0}: {1}", uiApp, name);
                            response.StateTable.Add(name);
                        }

                        foreach (string name in names)
                        {
                            inParams["Name"] = name;
                            _log.DebugFormat("Calling QueryState for {0}", name);
                            // A failure here is logged at debug level and the loop goes on, so one
                            // bad name adds nothing to States but does not fail the request.
                            try
                            {
                                outParams = queryObj.InvokeMethod("QueryState", inParams, null);
                                outNames = outParams["State"];

                                _log.DebugFormat("Retrieved QueryState for {0}.{1}.  ReturnCode: {2}, States: {3}",
                                    uiApp, string.Empty, outParams["ReturnValue"], outNames);
                                if (outNames is string[])
                                {
                                    string[] states = outNames as string[];
                                    foreach (string state in states)
                                    {
                                        // With ApplicationId "App1", table name "Main" and state
                                        // "Idle", the entry reads "App1.Main -> Idle".
                                        string joined = string.Format("{0}.{1} -> {2}", uiApp, name, state);

                                        response.States.Add(joined);
                                        _log.DebugFormat("...found QueryState entry for {0}.{1}: {2}", uiApp, name,
                                            state);
                                    }
                                }
                                else
                                {
                                    _log.DebugFormat("QueryState output is not a string[]; it is a {0}",
                                        outNames.GetType().Name);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.DebugFormat("Failed to QueryState: {0}", ex);
                            }
                        }
                    }
                    else
                    {
                        _log.DebugFormat("QueryStateTable output is not a string[]; it is a {0}",
                            outNames.GetType().Name);
                    }
                }

                // Reached only after both passes finish for every instance.
                response.End();
            }
            catch (Exception ex)
            {
                // An error outside the per-name try, such as a failed search or QueryStateTable
                // call, ends the whole request here.
                request.AuditActivityAsync("Querying WMI for ATM information failed: {0}", ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Same behavior for GET as for POST.
        /// </summary>
        public object Get(QueryWmi request)
        {
            return Post(request);
        }

        /// <summary>
        /// Follows the reboot handler's flow with the lock script. Unlike the reboot handler, it
        /// copies no exit code or output onto response fields: only ProcessStatus.Message and the
        /// audit text carry the outcome.
        /// </summary>
        public object Post(LockAtm request)
        {
            var response = RalmeNex.Rpc.Response.Start<LockAtmResponse>(request, LockAtmResponse.Create);
            var cmdLine = string.Empty;

            try
            {
                cmdLine = Path.Combine(AppHostHandle.ServicesPath.FullName, NcrLockScript);

                // An existing script file is kept as it is, so its on-disk content takes
                // precedence over the embedded text.
                if (!File.Exists(cmdLine))
                {
                    File.WriteAllText(cmdLine, Lockscript);
                }

                request.AuditActivityAsync("Locking ATM consumer and supervisor.");
                var lockTask = AsyncProcess.Invoke(cmdLine, null, null, null, 1200000, 120000);
                // Blocks until the lock script finishes; a faulted or canceled task surfaces from
                // Wait as an AggregateException caught below.
                lockTask.Wait();

                if (lockTask.IsCanceled)
                {
                    throw new TaskCanceledException("The lock ATM task was unexpectedly canceled.");
                }
                if (lockTask.IsFaulted)
                {
                    throw lockTask.Exception;
                }
                if (lockTask.IsCompleted)
                {
                    var result = lockTask.Result;

                    // Same rule as for reboot: a timeout message first, otherwise StdOut for exit
                    // code 0 and StdErr for any other code.
                    if (lockTask.Result.TimedOut)
                    {
                        response.ProcessStatus.Message =
                            string.Format(
                                "Attempt to lock ATM timed out after [{0}] ms; stdout was{1} closed, stderr was{2} closed.",
                                result.ProcessTimeout, 
                                result.StdOutClosed ? string.Empty : " not",
                                result.StdErrClosed ? string.Empty : " not");
                    }
                    else if (result.ExitCode == 0)
                    {
                        response.ProcessStatus.Message = result.StdOut;
                    }
                    else
                    {
                        response.ProcessStatus.Message = result.StdErr;
                    }

                    // Built from the process result itself, because this handler does not copy
                    // those values onto the response.
                    var completeMessage =
                        string.Format(
                            "Lock ATM: [{0} {1}] complete: ExitCode = {2}, StdOut: {3}, StdErr: {4}; {5} stdout was{6} closed, stderr was{7} closed.",
                            cmdLine, string.Empty, result.ExitCode, result.StdOut, result.StdErr,
                            result.TimedOut ? " (TIMED OUT!)" : string.Empty,
                            result.StdOutClosed ? string.Empty : " not",
                            result.StdErrClosed ? string.Empty : " not");
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(completeMessage);
                    }

                    // Audited whatever the log level, with the same text the debug log receives.
                    request.AuditActivityAsync(completeMessage);
                    response.End();
                }
            }
            catch (Exception ex)
            {
                // Ends the response with the exception so the caller sees the failure; nothing is
                // rethrown.
                request.AuditActivityAsync("Locking ATM consumer and supervisor failed: {0}.", ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Same behavior for GET as for POST.
        /// </summary>
        public object Get(LockAtm request)
        {
            return Post(request);
        }
    }
}
