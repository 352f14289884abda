/*
 * Response carrying an AdministrationServiceInformation payload. Every constructor leaves Info
 * pointing at a fresh, empty object, so readers need not check it for null.
 */
namespace RalmeNex.Administration.Dto {
    using RalmeNex.Administration.Model;
    using RalmeNex.Rpc;

    public class AdministrationServiceInfoResponse : Response {
        public static AdministrationServiceInfoResponse Create(CallContext context) => new AdministrationServiceInfoResponse(context);

        public AdministrationServiceInfoResponse(CallContext context) : base(context) {
            Info = new AdministrationServiceInformation();
        }

        /// <summary>
        /// Chains to the context constructor with a null context, so Info is still initialized.
        /// </summary>
        public AdministrationServiceInfoResponse() : this((CallContext)null) {}

        public AdministrationServiceInfoResponse(string requestId) : base(requestId) {
            Info = new AdministrationServiceInformation();
        }

        public AdministrationServiceInformation Info { get; set; }
    }
}
