namespace RalmeNex.Administration.Dto {
    using RalmeNex.Rpc;

    /// <summary>
    /// Reply to a service start request; it adds no fields to Response.
    /// </summary>
    public class StartServiceResponse : Response {
        public static StartServiceResponse Create(CallContext context) => new StartServiceResponse(context);

        public StartServiceResponse(CallContext context) : base(context) { }

        public StartServiceResponse() : this((CallContext)null) { }

        public StartServiceResponse(string requestId) : base(requestId) { }
    }
}
