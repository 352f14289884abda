using System.Collections.Generic;
using System.Diagnostics;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Represents a factory that supplies the writers for timing records.
    /// </summary>
    public interface ITimingRecordsWriterFactory
    {
        /// <summary>
        /// May return an empty sequence, which TimingRecordsStore takes to mean nothing will be
        /// written.
        /// </summary>
        IEnumerable<ITimingRecordsWriter> GetWriters();
    }

    /// <summary>
    /// A simple manual service location factory.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Returns the default timing records factory.
        /// </summary>
        /// <returns>default ITimingRecordsFactory instance</returns>
        public static ITimingRecordsWriterFactory GetTimingRecordsWriterFactory()
        {
            // Builds a new factory each call, so configuration is read again every time.
            return new StaticTimingWriterFactory();
        }

        /// <summary>
        /// Same switch name as the one in ThreadGlobalScope; both follow a single configuration
        /// entry.
        /// </summary>
        public static TraceSwitch DiagTrace = new TraceSwitch("ralmenex.diagnostics", "Debug switch", "Off");
    }
}
