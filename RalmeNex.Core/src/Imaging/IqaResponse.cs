/*
 * Accumulates IIqaResult items in three separate lists (front, rear and usability) through single
 * and bulk add methods. Each list is exposed through IIqaResultSet as a new array. The id-only
 * constructor starts with status false, so unless the status is changed, adding this response to
 * an AnalysisResponse marks that aggregate as failed.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex.Imaging {
	[Serializable]
	public class IqaResponse : Response, IIqaResultSet, IAnalysisResponse {
		private List<IIqaResult> _resultsFront = null;
		private List<IIqaResult> _resultsRear = null;
		private List<IIqaResult> _resultsUsability = null;

		public IqaResponse(string requestId) : this(requestId, false) { }

		/// <summary>
		/// Creating the lists here means the add methods and getters never meet a null list.
		/// </summary>
		public IqaResponse(string requestId, bool status) : base(requestId, status) {
			_resultsFront = new List<IIqaResult>();
			_resultsRear = new List<IIqaResult>();
			_resultsUsability = new List<IIqaResult>();
		}

		public void AddFrontResult(IIqaResult result) {
			// Null entries are stored as given; no check is made.
			_resultsFront.Add(result);
		}

		public void AddFrontResults(IEnumerable<IIqaResult> results) {
			// AddRange throws if the sequence itself is null.
			_resultsFront.AddRange(results);
		}

		public void AddRearResult(IIqaResult result) {
			_resultsRear.Add(result);
		}

		public void AddRearResults(IEnumerable<IIqaResult> results) {
			_resultsRear.AddRange(results);
		}

		public void AddUsabilityResult(IIqaResult result) {
			_resultsUsability.Add(result);
		}

		public void AddUsabilityResults(IEnumerable<IIqaResult> results) {
			_resultsUsability.AddRange(results);
		}

		#region IIqaResultSet Members

		public IIqaResult[] FrontImageTestResults {
			get {
				// ToArray copies the list, so edits to the returned array do not change stored
				// results, and results added later do not appear in an array already returned.
				return _resultsFront.ToArray();
			}
		}

		public IIqaResult[] RearImageTestResults {
			get {
				return _resultsRear.ToArray();
			}
		}

		public IIqaResult[] UsabilityTestResults {
			get {
				return _resultsUsability.ToArray();
			}
		}

		#endregion
	}
}
