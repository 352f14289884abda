using System.Text;
using System.Diagnostics;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Forwards timing information to the trace output using the Trace.WriteLine method.
    /// </summary>
    public class TimingRecordsTraceWriter : ITimingRecordsWriter
    {
        TraceSwitch _trace = new TraceSwitch("jaguar.timing", "The trace level for Jaguar timing stats.", "Off");

        private static object _lock = new object();

        /// <summary>
        /// Writes a collection of timings to Trace.WriteLine, each nested scope indented one level deeper.
        /// </summary>
        /// <param name="context">A textual context for the records.</param>
        /// <param name="records">A collection of timing records to write.</param>
        public void StoreTimingRecords(string context, TimingRecords records)
        {
            lock(_lock)
            {
                TimingRecords outer = records;

                // Info level shows headers; Verbose also shows each record and blank separators.
                if(_trace.TraceInfo)
                    Trace.WriteLine(string.Format("Timing records from {0}:", context));

                int level = 0;
                if(records != null)
                    outputRecords(records, level);
            }
        }

        public void Close()
        {
        }

        private void outputRecords(TimingRecords records, int level)
        {
            if(_trace.TraceInfo)
            {
                // The level is raised only when Info is on, so with Info off every nested set
                // shares the same indent.
                Trace.WriteLine(string.Format("{2}[{0}] overall timing: {1}", records.Name, records.OverallDuration, tabs(level++)));
                Trace.WriteLine(string.Empty);
            }

            foreach(TimingRecord record in records)
            {
                if(_trace.TraceVerbose)
                    Trace.WriteLine(string.Format("{1}{0}", record.ToString(), tabs(level + 1)));
            }

            if(_trace.TraceVerbose)
                Trace.WriteLine(string.Empty);

            foreach(TimingRecords child in records.Children)
            {
                outputRecords(child, level);
            }
        }

        private string tabs(int number)
        {
            StringBuilder tabs = new StringBuilder();
            for(int i = 0; i < number; i++)
            {
                tabs.Append("\t");
            }

            return tabs.ToString();
        }
    }
}
