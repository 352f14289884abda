/*
 * Holds a start and end instant that cannot change after construction, converting DateTime
 * arguments to UniversalDateTime on assignment, and formats them as 'start --> end'.
 */
using System;

namespace RalmeNex
{
	/// <summary>
	/// Provides a simple container for a date range value object for
	/// where clause date range ease of specification.
	/// </summary>
	[Serializable]
	public class DateRange
	{
		private UniversalDateTime _start;
		private UniversalDateTime _end;

		public DateRange(DateTime start, DateTime end)
		{
			// Equal start and end are accepted as an empty range; only a start later than end
			// throws.
			if (start > end) throw new ArgumentOutOfRangeException("end", Resources.ERR_INVALID_DATERANGE);
			_start = start;
			_end = end;
		}

		public DateRange(UniversalDateTime start, DateTime end)
		{
			if (start > end) throw new ArgumentOutOfRangeException("end", Resources.ERR_INVALID_DATERANGE);
			_start = start;
			_end = end;
		}

		/// <summary>
		/// No order check is needed: numDays is unsigned, so numDays 3 puts end three days after
		/// start and 0 makes them equal.
		/// </summary>
		public DateRange(UniversalDateTime start, uint numDays)
		{
			_start = start;
			_end = new UniversalDateTime(_start.Value.AddDays(numDays));
		}

		public UniversalDateTime Start { get { return _start; } }
		public UniversalDateTime End { get { return _end; } }

		public override string ToString()
		{
			return String.Format("{0} --> {1}", _start, _end);
		}

		public string ToString(string format)
		{
			return String.Format("{0} --> {1}", _start.ToString(format), _end.ToString(format));
		}
	}
}
