/*
 * Runs a console loop on a background task that turns typed commands into synthetic heartbeat or
 * status events. It sends them through the same static forwarding path that real WMI events use.
 * Because it relies on NcrWmiEventListener's static configuration and resolver, that listener's
 * Start must already have succeeded.
 */
using System;
using System.Threading.Tasks;

using log4net;

namespace RalmeNex.Administration.NcrAtm
{
    public class NcrAgentSimulatorFeatures : IStatefulAgentComponent, IDisposable
    {
        private static ILog _log = LogManager.GetLogger(typeof(NcrAgentSimulatorFeatures));

        public void Start()
        {
            // Start returns at once; the loop runs on a thread-pool task until the process exits.
            Task.Run(() => readCommands());
        }
        private void readCommands()
        {
            while (true)
            {
                Console.WriteLine("To issue NCR APTRA test events, use 'h', 's<0-4,6>', CTRL-C or CTRL-Break to exit...");
                // Pressing Ctrl-C or Ctrl-Break runs the handler below, which ends the whole
                // process.
                Console.CancelKeyPress += Console_CancelKeyPress;
                Task<string> t = getConsoleInput();
                if (t.IsFaulted)
                {
                    _log.Error(t.Exception);
                    continue;
                }
                if (t.IsCanceled)
                {
                    return;
                }
                // Input is lowercased, so "H" and "S3" work the same as "h" and "s3".
                string s = t.Result.ToLower();
                if (s.Equals("h"))
                {
                    AptraEvent e = AptraEvent.CreateHeartbeatEvent();
                    // The send is not awaited, so only a fault that is already recorded on the
                    // task gets reported here.
                    Task<Dto.NotifyAptraEventResponse> tse = NcrWmiEventListener.NotifyAptraEvent(e);
                    if (tse.IsFaulted)
                    {
                        Console.WriteLine("Failed to send simulated event: {0}", tse.Exception);
                    }
                }
                else if (s.StartsWith("s"))
                {
                    // Only the second character is used. For "s3", '3' parses as the enum member
                    // with value 3. For a bare "s", a space is used, which fails to parse and
                    // prints the usage hint.
                    char ast = s.Length > 1 ? s[1] : ' ';
                    AptraState st;
                    if (Enum.TryParse<AptraState>(ast.ToString(), out st))
                    {
                        AptraEvent e = AptraEvent.CreateStatusEvent(st);
                        Task<Dto.NotifyAptraEventResponse> tse = NcrWmiEventListener.NotifyAptraEvent(e);
                        if (tse.IsFaulted)
                        {
                            Console.WriteLine("Failed to send simulated event: {0}", tse.Exception);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Invalid state value; use s<0-4, 6>");
                    }
                }
                else
                {
                    Console.WriteLine("Unknown command: {0}", t.Result);
                }
            }
        }

        private void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Exits with code 0 instead of cancelling, so Dispose is not reached by this path.
            Environment.Exit(0);
        }
        async Task<string> getConsoleInput()
        {
            // ReadLine blocks a pool thread, and reading Result waits for it, so the returned task
            // has always finished by the time the caller checks it.
            Task<string> waiter = Task.Run(() => Console.ReadLine());
            return waiter.Result;
        }
        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _log.Debug("Stopping NCR agent simulator features.");
            }
        }
    }
}
