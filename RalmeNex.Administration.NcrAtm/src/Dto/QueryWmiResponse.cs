/*
 * Response to a WMI query that holds three string lists, for objects, a state table and states.
 * Both constructors create all three lists empty, so callers can add to them without null checks.
 */
using System;
using System.Collections.Generic;

using Rpc = RalmeNex.Rpc;

namespace RalmeNex.Administration.NcrAtm.Dto
{
    public class QueryWmiResponse : Rpc.Response
    {
        public List<String> WmiObjects { get; set; }

        public List<String> StateTable { get; set; }

        public List<String> States { get; set; }

        public static QueryWmiResponse Create(Rpc.CallContext context)
        {
            return new QueryWmiResponse(context);
        }

        public QueryWmiResponse(Rpc.CallContext context) : base(context)
        {
            this.WmiObjects = new List<String>();
            this.StateTable = new List<String>();
            this.States = new List<String>();
        }

        /// <summary>
        /// A null context goes through the context constructor, so the lists are still created.
        /// </summary>
        public QueryWmiResponse() : this((Rpc.CallContext)null) { }

        /// <summary>
        /// Chains straight to the base, so it must repeat the list setup itself.
        /// </summary>
        public QueryWmiResponse(String requestId) : base(requestId)
        {
            this.WmiObjects = new List<String>();
            this.StateTable = new List<String>();
            this.States = new List<String>();
        }
    }
}
