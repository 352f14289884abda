using System;

namespace RalmeNex.Validation
{
	/// <summary>
	/// Defines general information on properties being validated to <see cref="LimitValidationRule"/>
	/// </summary>
	[Serializable()]
	public class LimitValidationArgs : ValidationArgs
	{
		/// <summary>
		/// Limit type ("Max" or "Min").
		/// </summary>
		private LimitArgumentType _type;

		/// <summary>
		/// Limit value.
		/// </summary>
		private int _limit = 0;

		/// <summary>
		/// Constructs the info me about the property.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="limitValue"></param>
		/// <param name="limitType"></param>
        public LimitValidationArgs(int limitValue, LimitArgumentType limitType, string propertyName)
			: base(propertyName)
		{
			// The limit is stored as given, with no range check; zero and negative values are kept
			// as they are.
			_limit = limitValue;
			_type = limitType;
		}

		/// <summary>
		/// Constructs all the information about the property.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="friendlyPropertyName"></param>
		/// <param name="limitValue"></param>
		/// <param name="limitType"></param>
		public LimitValidationArgs(int limitValue, LimitArgumentType limitType, string propertyName, string friendlyPropertyName)
			: base(propertyName, friendlyPropertyName)
		{
			// Same as the shorter constructor; only the friendly name is added, and it is used by
			// ToString.
			_limit = limitValue;
			_type = limitType;
		}

		/// <summary>
		/// Returns associated limit.
		/// </summary>
		public int Limit
		{
			get
			{
				return _limit;
			}
		}


		/// <summary>
		/// Returns what type of limit this is.
		/// </summary>
		public LimitArgumentType LimitType
		{
			get
			{
				return _type;
			}
		}


		/// <summary>
		/// Returns a more distinguised name for use in distinquishing event handling.
		/// </summary>
		public override string DistinguishedName
		{
			get
			{
				// Feeds ValidationArgs.Equals and GetHashCode, so two limit rules on one property
				// count as the same only when both limit type and value match. For example "Age is
				// Max of 120" differs from "Age is Min of 0".
				return String.Format("{0} is {1} of {2}",
					PropertyName, _type.ToString(), _limit);
			}
		}
	}
}
