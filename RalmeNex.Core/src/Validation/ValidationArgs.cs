using System;

namespace RalmeNex.Validation
{
	/// <summary>
	/// Defines all the validation information used to "send to our delegate rules" to perform the validation.
	/// </summary>
	[Serializable()]
	public class ValidationArgs
	{
		/// <summary>
		/// Defines the <see cref="ValidationArgs"/> to be empty when the Check method is invoked.
		/// </summary>
		private static ValidationArgs _emptyArgs = null;

		/// <summary>
		/// Defines the <see cref="ValidationArgs"/> to be empty when the Check method is invoked.
		/// </summary>
		static ValidationArgs()
		{
			_emptyArgs = null;
			// Empty is built through the private constructor, so its property name, friendly name
			// and failure reason are all String.Empty.
			_emptyArgs = new ValidationArgs();
		}

		/// <summary>
		/// Property Name of the property being validated.
		/// </summary>
		private string _propertyName = String.Empty;

		/// <summary>
		/// Friendly name of the property being validated.
		/// </summary>
		private string _propertyFriendlyName = String.Empty;

		/// <summary>
		/// String containing the failure reason if this rule does not pass the
		/// test.
		/// </summary>
		private string _failureReason = String.Empty;

		/// <summary>
		/// Indicates whether or not the value can be empty.
		/// </summary>
		private bool _allowEmptyValue = false;

		/// <summary>
		/// Default constructor.
		/// </summary>
		private ValidationArgs()
		{
		}

		/// <summary>
		/// Constructor which accepts a simple property name.
		/// </summary>
		/// <param name="propertyName"><see cref="PropertyName"/></param>
		public ValidationArgs(string propertyName)
		{
			_propertyName = propertyName;
		}

		/// <summary>
		/// Constructor which accepts a simple property name and a friendly property name.
		/// </summary>
		/// <param name="propertyName"><see cref="PropertyName"/></param>
		/// <param name="propertyFriendlyName"><see cref="PropertyName"/></param>
		public ValidationArgs(string propertyName, string propertyFriendlyName)
			: this(propertyName)
		{
			// A null or empty friendly name makes ToString fall back to the property name.
			_propertyFriendlyName = propertyFriendlyName;
		}

		/// <summary>
		/// Constructor which accepts a simple property name and a friendly property name.
		/// </summary>
		/// <param name="propertyName"><see cref="PropertyName"/></param>
		/// <param name="propertyFriendlyName"><see cref="PropertyName"/></param>
		public ValidationArgs(string propertyName, string propertyFriendlyName, bool allowEmptyValue)
			: this(propertyName)
		{
			_propertyFriendlyName = propertyFriendlyName;
			// Only this constructor sets AllowEmptyValue; the other constructors leave it false.
			_allowEmptyValue = allowEmptyValue;
		}
	
		/// <summary>
		/// The property name of the property being validated.
		/// </summary>
		public string PropertyName
		{
			get
			{
				return _propertyName;
			}
		}
		
		/// <summary>
		/// The friendly property name of the property being validated.
		/// </summary>
		public string FriendlyPropertyName
		{
			get
			{
				return _propertyFriendlyName;
			}
		}

		/// <summary>
		/// Indicates whether the property value can be empty.
		/// </summary>
		public bool AllowEmptyValue
		{
			get
			{
				return _allowEmptyValue;
			}
		}

		/// <summary>
		/// <see cref="ValidationRule.FailureReason"/>
		/// </summary>
		public string FailureReason
		{
			get
			{
				return _failureReason;
			}
			set
			{
				// Checks write the failure reason here. The args object is shared by every user of
				// the rule, so the last check decides the text that summaries show.
				_failureReason = value;
			}
		}

		/// <summary>
		/// This method returns a string which describes the validation rule
		/// </summary>
		public virtual string DistinguishedName
		{
			get
			{
				return _propertyName;
			}
		}

		/// <summary>
		/// Overriden ToSTring method.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Prefers the friendly name, so messages show the readable label whenever one was
			// given.
			if (String.IsNullOrEmpty(_propertyFriendlyName))
				return _propertyName;
			else
				return _propertyFriendlyName;
		}

		/// <summary>
		/// Compares two arguments by their distinguished name.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			ValidationArgs args = obj as ValidationArgs;
			if (args == null) return false;

			// Equality goes only by DistinguishedName. Two args with the same property name but
			// different friendly names or AllowEmptyValue are equal. A null property name throws
			// here.
			return this.DistinguishedName.Equals(args.DistinguishedName);
		}

		public override int GetHashCode()
		{
			// Kept in step with Equals so that dictionary and set lookups agree with list
			// comparisons.
			return this.DistinguishedName.GetHashCode();
		}

		/// <summary>
		/// Returns the default, empty arguments.
		/// </summary>
		public static ValidationArgs Empty
		{
			get
			{
				return _emptyArgs;
			}
		}
	}
}
