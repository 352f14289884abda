using System;
using System.Collections.Generic;

namespace RalmeNex.Validation
{
	/// <summary>
	/// A list of rules that callers can read but not change; only the validator adds and removes.
	/// </summary>
	[Serializable()]
	public class ReadOnlyValidationRules : ReadOnlyBindableList<ValidationRule>
	{
		public ReadOnlyValidationRules() { }

		public ReadOnlyValidationRules(IList<ValidationRule> rules) : base(rules) { }

		internal new void Add(ValidationRule rule)
		{
			IsReadonly = false;
			try { base.Add(rule); }
			finally { IsReadonly = true; }
		}

		internal new bool Remove(ValidationRule rule)
		{
			IsReadonly = false;
			try { return base.Remove(rule); }
			finally { IsReadonly = true; }
		}
	}
}
