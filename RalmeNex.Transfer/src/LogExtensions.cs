using System;

using log4net;

namespace RalmeNex.Web.Services.Common.Logging
{
    /// <summary>
    /// Debug logging that costs nothing when the logger's debug level is off.
    /// </summary>
    public static class LogExtensions
    {
        public static void IfDebug(this ILog log, Action<ILog> write)
        {
            if (log.IsDebugEnabled)
            {
                write(log);
            }
        }

        public static void IfDebug(this ILog log, String message)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(message);
            }
        }
    }
}
