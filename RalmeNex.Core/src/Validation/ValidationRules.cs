using System;
using System.Collections.Generic;

using log4net;

namespace RalmeNex.Validation
{
	/// <summary>
	/// A collection of <see cref="ValidationRule"/>s.
	/// </summary>
	[Serializable()]
	public class ValidationRules : List<ValidationRule>
	{
		/// <summary>
		/// <see cref="DependentProperties"/>
		/// </summary>
		private List<string> _dependencies = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public ValidationRules()
		{
			_dependencies = new List<string>();
		}

		/// <summary>
		/// Adds another <see cref="ValidationRule"/> to the collection.
		/// </summary>
		/// <param name="handler"><see cref="ValidationRule.ValidationHandler"/></param>
		/// <param name="args"><see cref="ValidationRule.ValidationArgs"/></param>
		public void Add(ValidationHandler handler, ValidationArgs args)
		{
			ValidationRule rule = new ValidationRule(handler, args);
			// add lock
			lock (_lockRules)
			{
				// Does nothing when a rule with the same args or the same Name is already present,
				// so registering the same rule twice is harmless.
				if (!this.Contains(rule))
					this.Add(rule);
			}
		}

		/// <summary>
		/// Adds another <see cref="ValidationRule"/> to the collection.
		/// </summary>
		/// <param name="rule"><see cref="ValidationRule"/></param>
		public void Add(ValidationRule rule)
		{
			// add lock
			lock (_lockRules)
			{
				// Adds without a duplicate check; only the handler-and-args overload filters
				// duplicates.
				base.Add(rule);
			}
		}

		/// <summary>
		/// Remove a rule from the validation rules for this property.
		/// </summary>
		/// <param name="rule"></param>
		public void Remove(ValidationRule rule)
		{
			lock (_lockRules)
			{
				// Goes through List.Remove, so the rule to remove is found by the rule type's
				// Equals.
				base.Remove(rule);
			}
		}

		/// <summary>
		/// Returns a count of all the rules which have been validated.
		/// </summary>
		public int ValidatedCount
		{
			get
			{
				int validated = 0;
				foreach (ValidationRule rule in this)
				{
					if (rule.Validated)
						validated++;
				}

				return validated;
			}
		}

		/// <summary>
		/// Returns a count of all the rules which have failed.
		/// </summary>
		public int InvalidCount
		{
			get
			{
				int invalid = 0;
				foreach (ValidationRule rule in this)
				{
					// A rule that has not run yet counts as invalid here only if its Passed is
					// false before a check.
					if (!rule.Passed)
						invalid++;
				}

				return invalid;
			}
		}

		/// <summary>
		/// Returns whether all validation rules for this property are valid.
		/// </summary>
		public bool AllValid
		{
			get
			{
				// Needs every rule to have run and none to have failed. An empty collection counts
				// as all valid.
				return ( (InvalidCount == 0) && (ValidatedCount == this.Count) );
			}
		}

		public void Invalidate()
		{
			foreach (ValidationRule rule in this)
			{
				rule.Invalidate();
			}
		}


		/// <summary>
		/// Setter for <see cref="DependentProperties"/>
		/// </summary>
		/// <param name="dependentPropertyName"></param>
		public void AddDependentProperty(string dependentPropertyName)
		{
			lock (_lockDependencies)
			{
				if (!_dependencies.Contains(dependentPropertyName))
					_dependencies.Add(dependentPropertyName);
			}
		}

		/// <summary>
		/// Gets the dependencies from the list of dependent properties.
		/// </summary>
		/// <returns></returns>
		public string[] GetDependentProperties()
		{
			// Returns a copy, so callers can loop over it while dependencies are being added.
			return _dependencies.ToArray();
		}

		/// <summary>
		/// Just override the contains method to allow comparision by name only.
		/// </summary>
		/// <param name="rule"></param>
		/// <returns></returns>
		public bool Contains(ValidationRule rule)
		{
			// Checks List equality first, then falls back to comparing names. Two different rules
			// with the same Name are therefore treated as duplicates.
			bool contains = base.Contains(rule);

			if (!contains)
			{
				foreach (ValidationRule r in this)
				{
					if (string.Equals(r.Name, rule.Name))
					{
						contains = true;
						break;
					}
				}
			}

			return contains;
		}

		#region Static locking objects

		/// <summary>
		/// Static locking object used when adding ore removing rules for this property.
		/// </summary>
		private static readonly object _lockRules = new object();

		/// <summary>
		/// Static locking object
		/// </summary>
		private static readonly object _lockDependencies = new object();

		#endregion
	}
}
