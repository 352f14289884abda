/*
 * Collects timing totals per request type. Start creates an empty dictionary keyed by request
 * type, and Track adds each duration to that type's Perf entry, creating the entry on first sight.
 * PerformanceMetrics hands out the accumulated map. The dictionary field is static, so every
 * instance shares one map. Start must run before Track, or Track dereferences a null field, and a
 * later Start discards all earlier totals.
 */
namespace RalmeNex.Administration {
    using System;
    using System.Collections.Generic;
    using log4net;

    public class AdministrationPerformanceTracker : IStatefulAgentComponent, IDisposable {
        private static readonly ILog _log = LogManager.GetLogger(typeof(AdministrationPerformanceTracker));
        private static Dictionary<Type, Perf> _requestPerf;

        public void Start() => _requestPerf = new Dictionary<Type, Perf>();

        public void Track(Type requestType, TimeSpan duration) {
            Perf p = null;
            if (_requestPerf.ContainsKey(requestType))
                p = _requestPerf[requestType];
            else
            {
                p = new Perf();
                _requestPerf.Add(requestType, p);
            }
            // Updates the entry after the lookup or insert, so a new type's first call already
            // counts once.
            p.Update(duration);
        }

        /// <summary>
        /// Returns the live shared dictionary, so callers see later updates and can change it.
        /// </summary>
        public Dictionary<Type, Perf> PerformanceMetrics => _requestPerf;

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing)
                _log.Debug("Disposing...");
        }

        #endregion

        #region Performance

        public class Perf
        {
            public TimeSpan Total { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// An average is Total divided by Count: durations of 100 ms and 300 ms give Total 400
            /// ms and Count 2.
            /// </summary>
            public void Update(TimeSpan duration) {
                Total = Total.Add(duration);
                Count++;
            }
        }

        #endregion
    }
}
