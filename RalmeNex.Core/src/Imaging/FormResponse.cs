/*
 * Adds no members to Response; the id-only constructor starts with status false.
 */
using System;

namespace RalmeNex.Imaging {
	[Serializable]
	public class FormResponse : Response {
		public FormResponse(string requestId) : this(requestId, false) {	}

		public FormResponse(string requestId, bool status) : base(requestId, status) { }
	}
}
