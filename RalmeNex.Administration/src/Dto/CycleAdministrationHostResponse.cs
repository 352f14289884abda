/*
 * Response with no payload of its own, only what the base Response holds from a call context or a
 * request id.
 */
namespace RalmeNex.Administration.Dto {
    using RalmeNex.Rpc;

    public class CycleAdministrationHostResponse : Response {
        public static CycleAdministrationHostResponse Create(CallContext context) => new CycleAdministrationHostResponse(context);

        public CycleAdministrationHostResponse(CallContext context) : base(context) { }

        // ReSharper disable once UnusedMember.Local
        private CycleAdministrationHostResponse() : this((CallContext)null) { }

        /// <summary>
        /// Builds the response from a bare request id instead of a full call context.
        /// </summary>
        public CycleAdministrationHostResponse(string requestId) : base(requestId) { }
    }
}
