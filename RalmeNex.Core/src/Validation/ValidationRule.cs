using System;

namespace RalmeNex.Validation
{
	/// <summary>
	/// One rule: a static <see cref="ValidationHandler"/> applied with its <see cref="ValidationArgs"/>.
	/// Rules are cached per type, so Validated and Passed hold the rule's latest check.
	/// </summary>
	[Serializable()]
	public class ValidationRule
	{
		private ValidationHandler _handler;
		private ValidationArgs _args;
		private bool _validated = false;
		private bool _passed = false;

		public ValidationRule(ValidationHandler handler, ValidationArgs args)
		{
			_handler = handler;
			_args = args;
		}

		/// <summary>
		/// The handler's name and the property it checks, e.g. "IsNotNullOrEmptyString(Name)".
		/// </summary>
		public string Name
		{
			get { return String.Format("{0}({1})", _handler.Method.Name, _args.DistinguishedName); }
		}

		public ValidationHandler ValidationHandler { get { return _handler; } }
		public ValidationArgs Args { get { return _args; } }
		public bool Validated { get { return _validated; } }
		public bool Passed { get { return _passed; } }
		public string FailureReason { get { return _args.FailureReason; } }

		public void Invalidate()
		{
			_validated = false;
			_passed = false;
		}

		/// <summary>
		/// Runs the handler on the target and records the result.
		/// </summary>
		public bool Check(object target)
		{
			_args.FailureReason = String.Empty;
			_passed = _handler(target, _args);
			_validated = true;
			return _passed;
		}

		public override bool Equals(object obj)
		{
			ValidationRule other = obj as ValidationRule;
			return other != null && _handler.Equals(other._handler) && _args.Equals(other._args);
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}
}
