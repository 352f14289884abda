/*
 * Holds software version results: three fixed SoftwareVersion slots and a string-keyed dictionary
 * of further product versions. Each constructor creates all four, so a new response carries empty
 * objects rather than nulls.
 */
using RalmeNex.Rpc;
using System;
using System.Collections.Generic;


namespace RalmeNex.Administration.NcrAtm.Dto
{
    public class SoftwareVersionInfoResponse : Response
    {
        public SoftwareVersion CD1MUP { get; set; }

        public SoftwareVersion CUP { get; set; }

        public SoftwareVersion CD2MUP { get; set; }

        /// <summary>
        /// Adding the same key twice with Add throws; the indexer overwrites instead.
        /// </summary>
        public Dictionary<string, SoftwareVersion> ProductInfos { get; set; }

        public static SoftwareVersionInfoResponse Create(CallContext context)
        {
            return new SoftwareVersionInfoResponse(context);
        }

        public SoftwareVersionInfoResponse(CallContext context) : base(context)
        {
            this.CD1MUP = new SoftwareVersion();
            this.CUP = new SoftwareVersion();
            this.CD2MUP = new SoftwareVersion();
            this.ProductInfos = new Dictionary<string, SoftwareVersion>();
        }

        /// <summary>
        /// The null context goes through the context constructor, so all four members are still
        /// created.
        /// </summary>
        public SoftwareVersionInfoResponse() : this((CallContext)null) { }

        /// <summary>
        /// Skips the context constructor, so the same four assignments are repeated here.
        /// </summary>
        public SoftwareVersionInfoResponse(String requestId) : base(requestId)
        {
            this.CD1MUP = new SoftwareVersion();
            this.CUP = new SoftwareVersion();
            this.CD2MUP = new SoftwareVersion();
            this.ProductInfos = new Dictionary<string, SoftwareVersion>();
        }
    }
}
