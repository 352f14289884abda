/*
 * Holds one named analysis value with an integer confidence, which are fixed at construction, plus
 * a settable lookup ID, and maps indexed or item-prefixed names onto a plain field name.
 */
using System;

namespace RalmeNex.Imaging {
	[Serializable]
	public class AnalysisResult {
		private string _name = null;
		private string _value = null;
		private int _confidence = 0;
		private string _lookupID = null;

		public AnalysisResult(string name, string value, int confidence, string lookupID) {
			LookupID = lookupID;
			_name = name;
			_value = value;
			_confidence = confidence;
		}

		public AnalysisResult(string name, string value, int confidence) : this(name, value, confidence, null) { }

		public string Name {
			get {
				return _name;
			}
		}

		public string Value {
			get {
				return _value;
			}
		}

		public int Confidence {
			get {
				return _confidence;
			}
		}

		public string LookupID {
			get {
				return _lookupID;
			}
			set {
				_lookupID = value;
			}
		}

		/// <summary>
		/// Brackets are removed first so that prefixes still match afterwards. For example,
		/// "Item.ItemDate[2]" becomes "Item.ItemDate2", then "ItemDate2", then "ItemDate". Replace
		/// is case-sensitive, so only the four listed prefix spellings are stripped.
		/// </summary>
		public string NormalizedFieldName() {
			string normalizedName = _name;

			// Remove the array references
			normalizedName = normalizedName.Replace("[", string.Empty);
			normalizedName = normalizedName.Replace("]", string.Empty);

			// Remove the "Item", that may have been tacked-on in the process
			normalizedName = normalizedName.Replace("Item.", string.Empty);
			normalizedName = normalizedName.Replace("Item_", string.Empty);
			normalizedName = normalizedName.Replace("item.", string.Empty);
			normalizedName = normalizedName.Replace("item_", string.Empty);
			// Any name beginning with these letters, in any case, collapses to the fixed name,
			// which drops trailing index digits such as the "3" in "accountnumber3".
			if (normalizedName.StartsWith("accountnumber", StringComparison.OrdinalIgnoreCase)) { normalizedName = "AccountNumber"; }
			if (normalizedName.StartsWith("itemdate", StringComparison.OrdinalIgnoreCase)) { normalizedName = "ItemDate"; }
			
			return normalizedName;
		}
	}
}
