using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RalmeNex
{
	/// <summary>
	/// A date and time that can be empty (<see cref="Null"/>), as a database datetime column can.
	/// It converts to and from DateTime and SqlDateTime, and holds the holiday date rules the
	/// business calendar uses.
	/// </summary>
	[Serializable]
	public struct UniversalDateTime : IComparable, IFormattable, IXmlSerializable
	{
		private DateTime _value;
		private bool _hasValue;

		public static readonly UniversalDateTime Null = new UniversalDateTime();

		public UniversalDateTime(DateTime value)
		{
			_value = value;
			_hasValue = true;
		}

		public UniversalDateTime(SqlDateTime value)
		{
			_hasValue = !value.IsNull;
			_value = _hasValue ? value.Value : default(DateTime);
		}

		public static UniversalDateTime Now { get { return new UniversalDateTime(DateTime.Now); } }

		public bool IsNull { get { return !_hasValue; } }

		/// <summary>
		/// The date; reading it from an empty date throws InvalidOperationException.
		/// </summary>
		public DateTime Value
		{
			get
			{
				if (!_hasValue) throw new InvalidOperationException(String.Format(Resources.ERR_OPERATION_ON_NULL_DATE, "Value"));
				return _value;
			}
		}

		public SqlDateTime SqlValue { get { return _hasValue ? new SqlDateTime(_value) : SqlDateTime.Null; } }

		public static implicit operator UniversalDateTime(DateTime value) { return new UniversalDateTime(value); }

		public static implicit operator DateTime(UniversalDateTime value) { return value.Value; }

		public static bool operator ==(UniversalDateTime lhs, UniversalDateTime rhs) { return lhs.Equals(rhs); }

		public static bool operator !=(UniversalDateTime lhs, UniversalDateTime rhs) { return !lhs.Equals(rhs); }

		public override bool Equals(object obj)
		{
			if (!(obj is UniversalDateTime)) return false;
			UniversalDateTime other = (UniversalDateTime)obj;
			return _hasValue == other._hasValue && (!_hasValue || _value == other._value);
		}

		public override int GetHashCode() { return _hasValue ? _value.GetHashCode() : 0; }

		/// <summary>
		/// An empty date sorts before every date.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is DateTime) obj = new UniversalDateTime((DateTime)obj);
			if (!(obj is UniversalDateTime)) throw new ArgumentException(Resources.ERR_NOT_UNIVERSALDATE, "obj");
			UniversalDateTime other = (UniversalDateTime)obj;
			if (!_hasValue || !other._hasValue) return _hasValue.CompareTo(other._hasValue);
			return _value.CompareTo(other._value);
		}

		public override string ToString() { return ToString(null, null); }

		public string ToString(string format) { return ToString(format, null); }

		/// <summary>
		/// An empty date gives an empty string.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			return _hasValue ? _value.ToString(format, formatProvider) : String.Empty;
		}

		/// <summary>
		/// Parses a date; with allowEmpty, empty text gives <see cref="Null"/>.
		/// </summary>
		public static bool TryParse(string s, bool allowEmpty, out UniversalDateTime result)
		{
			result = Null;
			if (String.IsNullOrEmpty(s) || s.Trim().Length == 0) return allowEmpty;
			DateTime dt;
			if (!DateTime.TryParse(s, out dt)) return false;
			result = new UniversalDateTime(dt);
			return true;
		}

		#region Holidays

		/// <summary>
		/// The date of a US holiday in the given year: New Year 1 Jan, Martin Luther King 3rd Monday
		/// of January, Presidents 3rd Monday of February, Memorial last Monday of May, Independence
		/// 4 July, Labor 1st Monday of September, Columbus 2nd Monday of October, Veterans 11 Nov,
		/// Thanksgiving 4th Thursday of November, Christmas 25 Dec, and Easter Sunday.
		/// </summary>
		public static DateTime GetHolidayDate(Holidays holiday, int year)
		{
			switch (holiday)
			{
				case Holidays.NewYearsDay: return new DateTime(year, 1, 1);
				case Holidays.MartinLutherKingDay: return DateByWeekAndDay(year, 1, DayOfWeek.Monday, 3);
				case Holidays.PresidentsDay: return DateByWeekAndDay(year, 2, DayOfWeek.Monday, 3);
				case Holidays.MemorialDay: return DateByWeekAndDay(year, 5, DayOfWeek.Monday, 5);
				case Holidays.IndependenceDay: return new DateTime(year, 7, 4);
				case Holidays.LaborDay: return DateByWeekAndDay(year, 9, DayOfWeek.Monday, 1);
				case Holidays.ColumbusDay: return DateByWeekAndDay(year, 10, DayOfWeek.Monday, 2);
				case Holidays.VeteransDay: return new DateTime(year, 11, 11);
				case Holidays.ThanksgivingDay: return DateByWeekAndDay(year, 11, DayOfWeek.Thursday, 4);
				case Holidays.ChristmasDay: return new DateTime(year, 12, 25);
				case Holidays.EasterDay: return EasterDay(year);
				default: throw new ArgumentOutOfRangeException("holiday");
			}
		}

		/// <summary>
		/// The holiday's date this year, or next year's once this year's has passed.
		/// </summary>
		public static DateTime GetHolidayDateNextOccurrance(Holidays holiday)
		{
			DateTime today = DateTime.Today;
			DateTime date = GetHolidayDate(holiday, today.Year);
			return date < today ? GetHolidayDate(holiday, today.Year + 1) : date;
		}

		/// <summary>
		/// The week-th given weekday of the month (1 = first); a week past the month's last such
		/// day gives the last one, so 5 means "last".
		/// </summary>
		public static DateTime DateByWeekAndDay(int year, int month, DayOfWeek dayOfWeek, int week)
		{
			DateTime first = new DateTime(year, month, 1);
			DateTime date = first.AddDays(((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7 + 7 * (week - 1));
			while (date.Month != month) date = date.AddDays(-7);
			return date;
		}

		/// <summary>
		/// Easter Sunday of the given year (Gregorian computus).
		/// </summary>
		public static DateTime EasterDay(int year)
		{
			int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
			int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
			int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
			int m = (a + 11 * h + 22 * l) / 451;
			int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
			return new DateTime(year, month, day);
		}

		#endregion

		#region IXmlSerializable

		XmlSchema IXmlSerializable.GetSchema() { return null; }

		/// <summary>
		/// Reads the element written by WriteXml: a Value child holding the round-trip text, empty
		/// for an empty date.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			reader.ReadStartElement();
			string text = reader.ReadElementString("Value");
			_hasValue = text.Length > 0;
			_value = _hasValue ? XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind) : default(DateTime);
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteElementString("Value", _hasValue ? XmlConvert.ToString(_value, XmlDateTimeSerializationMode.RoundtripKind) : String.Empty);
		}

		#endregion
	}
}
