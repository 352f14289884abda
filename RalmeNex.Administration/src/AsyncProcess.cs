using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace RalmeNex.Administration
{
    public class AsyncProcess
    {
        public static async Task<AsyncProcessResult> Invoke(string file, 
            string args = null, 
            string userName = null, 
            SecureString password = null, 
            int processTimeoutMs = 1200 * 1000,  // 20 minutes
            int streamTimeoutMs = 120 * 1000  // 2 minutes
            ) {
            
            var result = new AsyncProcessResult();

            result.ProcessTimeout = TimeSpan.FromMilliseconds(processTimeoutMs);
            result.StreamTimeout = TimeSpan.FromMilliseconds(streamTimeoutMs);

            if (File.Exists(file))
            {
                using (var outputWaitHandle = new AutoResetEvent(false))
                using (var errorWaitHandle = new AutoResetEvent(false))
                {
                    var stdout = new StringBuilder();
                    var stderr = new StringBuilder();
                    using (var p = new Process())
                    {
                        bool started = false;
                        try
                        {
                            p.StartInfo = new ProcessStartInfo(file, args);
                            p.StartInfo.UseShellExecute = false;
                            if (userName != null)
                            {
                                p.StartInfo.UserName = userName;
                                p.StartInfo.Password = password;
                            }
                            p.StartInfo.WorkingDirectory = Path.GetDirectoryName(file);
                            p.StartInfo.RedirectStandardError = true;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.OutputDataReceived += (sender, e) =>
                            {
                                if (e.Data == null)
                                {
                                    outputWaitHandle.Set();
                                }
                                else
                                {
                                    stdout.AppendLine(e.Data);
                                }
                            };
                            p.ErrorDataReceived += (sender, e) =>
                            {
                                if (e.Data == null)
                                {
                                    errorWaitHandle.Set();
                                }
                                else
                                {
                                    stderr.AppendLine(e.Data);
                                }
                            };

                            started = p.Start();

                            // these two calls MUST happen after Start() (See docs for BeginOutputReadLine)
                            p.BeginOutputReadLine();
                            p.BeginErrorReadLine();

                            if (p.WaitForExit(processTimeoutMs))
                            {
                                result.ExitCode = p.ExitCode;
                            }
                            else
                            {
                                result.TimedOut = true;
                                try
                                {
                                    p.Kill();
                                }
                                catch (InvalidOperationException)
                                {
                                }
                            }
                        }
                        finally
                        {
                            // A process that failed to start has no streams to wait for.
                            if (started)
                            {
                                result.StdErrClosed = errorWaitHandle.WaitOne(streamTimeoutMs);
                                result.StdOutClosed = outputWaitHandle.WaitOne(streamTimeoutMs);
                            }
                        }
                    }

                    result.StdOut = stdout.ToString();
                    result.StdErr = stderr.ToString();
                }
            }
            else
            {
                throw new FileNotFoundException("File not found.", file);
            }
            return result;
        }

        public class AsyncProcessResult
        {
            public int ExitCode { get; set; }
            public string StdOut { get; set; }
            public string StdErr { get; set; }
            public bool TimedOut { get; set; }
            public TimeSpan ProcessTimeout { get; set; }
            public TimeSpan StreamTimeout { get; set; }
            public bool StdOutClosed { get; set; }
            public bool StdErrClosed { get; set; }
        }
    }
}
