/*
 * Gathers IAnalysisResponse results under one request id. Each added child is marked
 * processing-complete and stored in arrival order, and any child whose Status is false forces this
 * aggregate's Status to false and clears its StatusReason.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex.Imaging {
	[Serializable]
	public class AnalysisResponse : Response {
		private List<IAnalysisResponse> _analysisResponses = null;

		public AnalysisResponse(string requestId) : this(requestId, true) { }

		public AnalysisResponse(string requestId, bool status) : base(requestId, status) {
			_analysisResponses = new List<IAnalysisResponse>();
		}

		public void AddResponse(IAnalysisResponse response) {
			// Null children are ignored without touching status or the list; a failing child does
			// not restore a true status later.
			if (response == null) return;
			if (response != null) {
				if (!response.Status) {
					Status = response.Status;
					StatusReason.Clear();
				}
			}
			response.ProcessingComplete();
			_analysisResponses.Add(response);
			if (Log.IsDebugEnabled) {
				Log.Debug("Added new response:");
				response.DebugOut();
			}
		}

		public List<IAnalysisResponse> GetAnalysisResponses() {
			return _analysisResponses;
		}
	}
}
