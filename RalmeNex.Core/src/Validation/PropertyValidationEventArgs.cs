/*
 * Event data naming one property, raised by Validator.Validate(propertyName) after that property's
 * rules and its dependents' rules have run.
 */
using System;

namespace RalmeNex.Validation
{
	public class PropertyValidationEventArgs : EventArgs
	{
		private string _propertyName = string.Empty;

		public PropertyValidationEventArgs(string propertyName)
		{
			_propertyName = propertyName;
		}

		public string PropertyName
		{
			get
			{
				return _propertyName;
			}
		}
	}
}
