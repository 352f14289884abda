namespace RalmeNex.Administration.Dto {
    using System.Collections.Generic;
    using RalmeNex.Rpc;

    /// <summary>
    /// The timings of AdministrationPerformanceTracker, keyed by the full name of each response type.
    /// </summary>
    public class AdministrationServicePerfStatsResponse : Response {
        public static AdministrationServicePerfStatsResponse Create(CallContext context) => new AdministrationServicePerfStatsResponse(context);

        public AdministrationServicePerfStatsResponse(CallContext context) : base(context) {
            PerformanceMetrics = new Dictionary<string, AdministrationPerformanceTracker.Perf>();
        }

        public AdministrationServicePerfStatsResponse() : this((CallContext)null) {}

        public AdministrationServicePerfStatsResponse(string requestId) : base(requestId) {
            PerformanceMetrics = new Dictionary<string, AdministrationPerformanceTracker.Perf>();
        }

        public Dictionary<string, AdministrationPerformanceTracker.Perf> PerformanceMetrics { get; set; }
    }
}
