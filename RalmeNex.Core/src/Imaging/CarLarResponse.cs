/*
 * Exposes amount, MICR and check-number values by searching the inherited Results for entries with
 * those names, ignoring case. Every property call searches again, so the values always reflect the
 * current Results.
 */
using System;

namespace RalmeNex.Imaging {
	[Serializable]
	public class CarLarResponse : Response {
		public CarLarResponse(string requestId) : base(requestId) { }

		public CarLarResponse(string requestId, bool status) : base(requestId, status) { }

		/// <summary>
		/// The amount, confidenceLevel and micr arguments are not stored; only the id and status
		/// reach the base.
		/// </summary>
		public CarLarResponse(string requestId, bool status, int amount, int confidenceLevel, string micr) : base(requestId, status) {
		}

		public AnalysisResult AmountResult {
			get {
				// Find returns the first match in list order, or null when no entry has this name.
				AnalysisResult result = Results.Find(ar => ar.Name.Equals("Amount", StringComparison.OrdinalIgnoreCase));
				return result;
			}
		}
		
		public decimal Amount {
			get {
				decimal result = 0;
				AnalysisResult ar = AmountResult;
				// If no entry is found or its value does not parse, the result stays 0. Parsing
				// follows the current culture, so "12.50" gives 12.50m under a culture that uses
				// "." as the decimal separator.
				if (ar != null) decimal.TryParse(ar.Value, out result);
				return result;
			}
		}

		public AnalysisResult MicrResult {
			get {
				AnalysisResult result = Results.Find(ar => ar.Name.Equals("MICR", StringComparison.OrdinalIgnoreCase));
				return result;
			}
		}

		public string MicrLine {
			get {
				AnalysisResult ar = MicrResult;
				// A missing entry yields null rather than an empty string.
				if (ar == null) return null;
				return ar.Value;
			}
		}

		public AnalysisResult CheckNumberResult {
			get {
				AnalysisResult result = Results.Find(ar => ar.Name.Equals("CheckNumber", StringComparison.OrdinalIgnoreCase));
				return result;
			}
		}
		
		public string CheckNumber {
			get {
				AnalysisResult ar = CheckNumberResult;
				if (ar == null) return null;
				return ar.Value;
			}
		}
	}
}
