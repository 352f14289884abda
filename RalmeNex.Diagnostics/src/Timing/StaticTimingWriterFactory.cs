/*
 * Builds the list of timing writers from two appSettings flags, adding the trace writer before the
 * XML file writer when each flag parses as true.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Default timing records factory.
    /// </summary>
    class StaticTimingWriterFactory : ITimingRecordsWriterFactory
    {
        /// <summary>
        /// Returns new writer instances on each call, so the XML writer opens its file again every
        /// time; the list is empty when neither flag is set.
        /// </summary>
        public IEnumerable<ITimingRecordsWriter> GetWriters()
        {
            List<ITimingRecordsWriter> writers = new List<ITimingRecordsWriter>();

            string useTraceWriter = ConfigurationManager.AppSettings["jaguar.timings.usetracewriter"];
            if(!string.IsNullOrEmpty(useTraceWriter))
            {
                bool use = false;
                // TryParse accepts true or false in any case; a missing, empty or unparseable
                // value leaves the writer out, as does false.
                if(Boolean.TryParse(useTraceWriter, out use))
                {
                    if(use)
                    {
                        writers.Add(new TimingRecordsTraceWriter());
                    }
                }
            }

            string useXmlWriter = ConfigurationManager.AppSettings["jaguar.timings.usexmlwriter"];
            
            if(!string.IsNullOrEmpty(useXmlWriter))
            {
                bool use = false;
                if(Boolean.TryParse(useXmlWriter, out use))
                {
                    if(use)
                    {
                        writers.Add(new TimingRecordsXmlFileWriter());
                    }
                }
            }
            
            return writers;
        }
    }
}
