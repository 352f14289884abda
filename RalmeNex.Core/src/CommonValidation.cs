using System;
using System.Reflection;
using RalmeNex.Validation;

namespace RalmeNex
{
	/// <summary>
	/// Validation helpers and the <see cref="ValidationHandler"/> rules shared by the business objects.
	/// </summary>
	public static class CommonValidation
	{
		/// <summary>
		/// Flag characters that may prefix an application name.
		/// </summary>
		public const string SpecialChars = "~!@#$%^&*+";

		public static bool IsAlphaNumeric(string value)
		{
			if (string.IsNullOrEmpty(value)) return false;
			foreach (char c in value)
			{
				if (!char.IsLetterOrDigit(c)) return false;
			}
			return true;
		}

		/// <summary>
		/// Passes when the target's property named by args.PropertyName holds a non-empty string.
		/// </summary>
		public static bool IsNotNullOrEmptyString(object target, ValidationArgs args)
		{
			PropertyInfo pi = target.GetType().GetProperty(args.PropertyName);
			string value = pi == null ? null : pi.GetValue(target, null) as string;
			if (string.IsNullOrEmpty(value))
			{
				args.FailureReason = Resources.VALIDATIONERR_STRINGNULL;
				return false;
			}
			return true;
		}
	}
}
