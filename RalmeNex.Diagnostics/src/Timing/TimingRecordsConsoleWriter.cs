using System;
using System.Text;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Forwards timing information to a the console using the Console.WriteLine method.
    /// </summary>
    public class TimingRecordsConsoleWriter : ITimingRecordsWriter
    {
        private static object _lock = new object();

        /// <summary>
        /// Writes a collection of timings to the console, each nested scope indented one level deeper.
        /// </summary>
        /// <param name="context">A textual context for the records.</param>
        /// <param name="records">A collection of timing records to write.</param>
        public void StoreTimingRecords(string context, TimingRecords records)
        {
            // A null set writes nothing, not even the banner.
            if(records == null)
                return;

            lock(_lock)
            {
                Console.WriteLine("\n********************************************");
                Console.WriteLine(string.Format("Timing records from {0}:", context));
                Console.WriteLine();
                int level = 0;
                // Nesting starts at zero tabs for the outermost set.
                outputRecords(records, level);
                Console.WriteLine("\n********************************************\n");
            }
        }

        public void Close()
        {
        }

        private void outputRecords(TimingRecords records, int level)
        {
            // The set header gets the current level and the level then rises by one, so records
            // print two tabs deeper than their header and child headers one tab deeper.
            Console.WriteLine(string.Format("{2}[{0}] overall timing: {1}", records.Name, records.OverallDuration, tabs(level++)));
            foreach(TimingRecord record in records)
            {
                Console.WriteLine(string.Format("{1}{0}", record.ToString(), tabs(level + 1)));
            }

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
