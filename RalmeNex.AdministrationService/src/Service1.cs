using System;
using System.ServiceProcess;
using log4net;

namespace RalmeNex.Services
{
    /// <summary>
    /// The Windows service: starts the host on start and stops it on stop, under the service name
    /// of the ralmenex.process section.
    /// </summary>
    public class Service1 : ServiceBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Service1));

        public Service1()
        {
            this.ServiceName = Program.Name;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Program.StartHost(new Args(args));
            }
            catch (Exception e)
            {
                _log.Error(e);
                ExitCode = 1064;  // ERROR_EXCEPTION_IN_SERVICE
                Stop();
                Environment.Exit(ExitCode);
            }
        }

        protected override void OnStop()
        {
            try
            {
                Program.StopHost(null);
            }
            catch (Exception e)
            {
                _log.Error(e);
                ExitCode = 1064;  // ERROR_EXCEPTION_IN_SERVICE
                Environment.Exit(ExitCode);
            }
        }
    }
}
