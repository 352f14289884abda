/*
 * Response holding a process run's standard output, standard error and exit code, built from a
 * call context or a request id.
 */
namespace RalmeNex.Administration.Dto {
    using RalmeNex.Rpc;

    public class InvokeProcessResponse : Response {
        public static InvokeProcessResponse Create(CallContext context) => new InvokeProcessResponse(context);

        public InvokeProcessResponse(CallContext context) : base(context) {}

        public InvokeProcessResponse() : this((CallContext)null) {}

        public InvokeProcessResponse(string requestId) : base(requestId) {}

        public string StdOut { get; set; }
        public string StdErr { get; set; }
        /// <summary>
        /// Stays 0 until a caller assigns it.
        /// </summary>
        public int ExitCode { get; set; }
    }
}
