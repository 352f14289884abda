/*
 * Gathers shared literal values, two group lookups and extension methods on TypeOfData that sort
 * data types into numeric, date and string families. The group properties build a new GroupInfo on
 * every read rather than holding one.
 */
using System;
using RalmeNex.Providers;

namespace RalmeNex
{
	public static class Constants
	{
		public static readonly string RedactedValue = "[redacted]";
		public static readonly string SerializedNullRef = "@null";

		public static GroupInfo SuperGroup
		{
			get
			{
				return GroupInfo.FromXRef("Site Administrators");
			}
		}

		public static GroupInfo RootGroup
		{
			get
			{
				// The root group's cross-reference is 'Super Users' followed by
				// GroupInfo.GlobalConstant, while the super group uses its name alone.
				string xref = String.Format("Super Users{0}", GroupInfo.GlobalConstant);
				return GroupInfo.FromXRef(xref);
			}
		}

		public static readonly string FrameworkModelNS = "RalmeNex.Model";
		public static readonly string FrameworkCoreNS = "RalmeNex";

		public static readonly string FrameworkModelXmlNamespace = "RalmeNex.Model";
		public static readonly string FrameworkCoreXmlNamespace = "RalmeNex.Core";
		public static readonly string FrameworkConfigurationXmlNS = "RalmeNex.Configuration";
		public static readonly string FrameworkConfigurationTypedXmlNS = "RalmeNex.Configuration.Typed.Configuration";

		public static readonly string Log4NetPROCESSNAME = "PROCESSNAME";

		/// <summary>
		/// Unlike most values here, these two are not readonly, so any code can reassign them at
		/// run time.
		/// </summary>
		public static string AccountNumberMask = "4,X";
		public static char EditLockIDSeperator = '|';

		#region Datatype conversions

		#region Numeric

		/// <summary>
		/// Only Currency and Numeric give true; every other value, Date included, falls through to
		/// the final return false.
		/// </summary>
		public static bool IsNumericType(this TypeOfData dataType)
		{
			switch (dataType)
			{
				case TypeOfData.Currency:
				case TypeOfData.Numeric:
					return true;
				default:
					break;
			}
			return false;
		}

		#endregion Numeric

		#region Dates

		public static bool IsDateType(this TypeOfData dataType)
		{
			switch (dataType)
			{
				case TypeOfData.Date:
					return true;
				default:
					break;
			}
			return false;
		}

		#endregion Dates

		#region Strings

		/// <summary>
		/// Six members count as text, MICR among them; Currency, Numeric and Date return false.
		/// </summary>
		public static bool IsStringType(this TypeOfData dataType)
		{
			switch (dataType)
			{
				case TypeOfData.AlphaNumeric:
				case TypeOfData.Alpha:
				case TypeOfData.AlphaSpecial:
				case TypeOfData.NumericSpecial:
				case TypeOfData.AlphaNumericSpecial:
				case TypeOfData.MICR:
					return true;
				default:
					break;

			}
			return false;
		}

		#endregion Strings

		#endregion Datatype conversions
	}
}
