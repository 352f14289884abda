/*
 * Turns text written to this TextWriter into log4net events on a named logger at a fixed level.
 * The constructor resolves the logger and converts the level string into a log4net Level. That
 * same step sets the _isLogging flag, which every Write overload checks before forwarding. Array
 * writes become a string and go through Write(string). Each call yields its own log event, with no
 * line buffering.
 */
using System;
using System.Text;

using log4net;
using log4net.Core;

namespace RalmeNex.Diagnostics.Logging
{
    /// <summary>
    /// Provides a TextWriter interface for forwarding to log4net ... 
    /// essentially just a delegation operation with an ILog.
    /// </summary>
    public class Log4NetForwarder : System.IO.TextWriter
    {
        private ILog log { get; }
        /// <summary>
        /// Set only by determineIsLogging, and Off when the level string is not recognised.
        /// </summary>
        private Level _level;

        public override Encoding Encoding => Encoding.Default;

        public Log4NetForwarder() : this(typeof(Log4NetForwarder).FullName, "DEBUG")
        {}

        /// <summary>
        /// Static logger for this forwarder's own diagnostics, separate from the target logger held
        /// in log.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(Log4NetForwarder));
        /// <summary>
        /// Passed to log4net as the caller boundary type, so location info skips frames inside this
        /// class.
        /// </summary>
        private static readonly Type thisDeclaringType = typeof(Log4NetForwarder);
        private bool _isLogging = false;

        public Log4NetForwarder(string loggerName, string level)
        {
            this.Logger = loggerName;
            // Upper-casing lets the level match in any case, so "info" maps to Level.Info; a null
            // level throws here.
            this.Level = level.ToUpper();
            // Must follow the two assignments above, since getLogger reads Logger and
            // determineIsLogging reads Level.
            this.log = getLogger();
        }

        public string Logger { get; }
        public string Level { get; }

        public override void Write(char c)
        {
            if(_isLogging)
            {
                output(c.ToString());
            }
        }

        public override void Write(string value)
        {
            if (_isLogging)
            {
                output(value);
            }
        }

        public override void Write(char[] buffer, int index, int count)
        {
            // Argument errors thrown below are caught and logged to the static logger instead of
            // reaching the caller.
            try
            {
                if(buffer == null) throw new ArgumentNullException("buffer");
                if(index < 0) throw new ArgumentOutOfRangeException("index");
                if(count < 0) throw new ArgumentOutOfRangeException("count");
                // Example: a 10-char buffer with index 8 and count 3 fails, because only 2 chars
                // remain.
                if(buffer.Length - index < count) throw new ArgumentException("Invalid index and/or count for length of buffer");

                if (_isLogging)
                {
                    string output = new string(buffer, index, count);
                    Write(output);
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void output(string msg)
        {
            log.Logger.Log(thisDeclaringType, _level, msg, null);
        }

        private ILog getLogger()
        {
            ILog log = LogManager.GetLogger(Logger);
            _isLogging = determineIsLogging(log);

            if(_log.IsDebugEnabled)
            {
                _log.DebugFormat("Determined logger to be [{0}] at level [{1}]", log == null ? "not found" : log.Logger.Name, Level);
            }

            return log;
        }

        private bool determineIsLogging(ILog log)
        {
            switch(Level)
            {
                case "DEBUG":
                    _level = log4net.Core.Level.Debug;
                    break;
                case "INFO":
                    _level = log4net.Core.Level.Info;
                    break;
                case "WARN":
                    _level = log4net.Core.Level.Warn;
                    break;
                case "ERROR":
                    _level = log4net.Core.Level.Error;
                    break;
                default:
                    // Any other text, such as FATAL, turns forwarding off, so every Write call is
                    // dropped.
                    _level = log4net.Core.Level.Off;
                    break;
            }

            return _level != log4net.Core.Level.Off;
        }
    }
}
