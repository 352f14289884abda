using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Configuration;

using log4net;

using RalmeNex.Configuration;



namespace RalmeNex
{
	public class AttributeStateChangeEventArgs : PropertyChangedEventArgs
	{
		#region Member declarations

		private object _oldVal = null;
		private object _newVal = null;
		private bool _suppressChangeNotification = false;
		private bool _suppressValidation = false;
		private bool _isDirtyChanged = true;

		#endregion


		public AttributeStateChangeEventArgs(string name, object oldvalue, object newvalue, bool isDirtyChanged)
			: base(name)
		{
			// A name that is only whitespace is rejected the same way as null or empty.
			if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(name.Trim()))
			{
				throw new ArgumentNullException("name");
			}

			_oldVal = oldvalue;
			_newVal = newvalue;

			_isDirtyChanged = isDirtyChanged;
		}


		public AttributeStateChangeEventArgs(string name, object oldvalue, object newvalue, bool suppressChangeNotification, bool suppressValidation, bool isDirtyChanged)
			: this(name, oldvalue, newvalue, isDirtyChanged)
		{
			_suppressChangeNotification = suppressChangeNotification;
			_suppressValidation = suppressValidation;
		}


		public object OldValue
		{
			get { return _oldVal; }
		}

		public object NewValue
		{
			get { return _newVal; }
		}

		public bool SuppressChangeNotification
		{
			get { return _suppressChangeNotification; }
			set { _suppressChangeNotification = value; }
		}

		public bool SuppressValidation
		{
			get { return _suppressValidation; }
			set { _suppressValidation = value; }
		}

		public bool IsDirtyChanged
		{
			get { return _isDirtyChanged; }
		}
	}



	public class AttributeCommittedEventArgs : PropertyChangedEventArgs
	{
		public AttributeCommittedEventArgs (string name)
			: base(name)
		{ }
	}





	public class HolidayDefinition
	{
		#region Properties

		public string Name { get; set; }

		public bool Internal { get; set; }

		public Holidays BaseHoliday { get; set; }

		public int BaseHolidayOffsetDays { get; set; }

		public DateTime GetDate()
		{
			return determineDate(null);
		}

		public DateTime GetDate(int year)
		{
			return determineDate(year);
		}


		public int Month { get; set; }

		public int Day { get; set; }


		public int Week { get; set; }

		public DayOfWeek DayOfWeek { get; set; }

		public bool ObserveOnFriday { get; set; } = true;

		public bool ObserveOnMonday { get; set; } = true;



		#endregion


		#region Constructors

		public HolidayDefinition (string name, Holidays baseHoliday, int offsetDays)
		{
			this.Name = name;
			this.BaseHoliday = baseHoliday;
			this.BaseHolidayOffsetDays = offsetDays;
		}

		public HolidayDefinition (string name, int month, int day)
		{
			this.Name = name;
			this.Month = month;
			this.Day = day;
		}

		public HolidayDefinition (string name, int month, int week, DayOfWeek day)
		{
			this.Name = name;
			this.Month = month;
			this.Week = week;
			this.DayOfWeek = day;
		}

		public HolidayDefinition (RalmeNex.Configuration.HolidayDefinitionConfigurationElement config)
		{
			this.Name = config.Name;
			this.BaseHoliday = config.BaseHoliday;
			this.BaseHolidayOffsetDays = config.BaseHolidayOffsetDays;
			this.Month = config.Month;
			this.Day = config.Day;
			this.Week = config.Week;
			this.DayOfWeek = config.DayOfWeek;

			this.ObserveOnFriday = config.ObserveOnFriday;
			this.ObserveOnMonday = config.ObserveOnMonday;
		}

		#endregion


		private DateTime determineDate(int? specificYear)
		{
			DateTime today = DateTime.Now;
			DateTime hDate = DateTime.MinValue;

			// The base-holiday form takes priority. Month, Day and Week are used only when
			// BaseHoliday is None. Day takes priority over Week.
			if (BaseHoliday != Holidays.None)
			{
				if (specificYear != null)
				{
					hDate = UniversalDateTime.GetHolidayDate(BaseHoliday, specificYear.Value);
				}
				else
				{
					hDate = UniversalDateTime.GetHolidayDateNextOccurrance(BaseHoliday);
				}
				// The offset can be negative. For example, a base date of 25 December with an
				// offset of -1 gives 24 December.
				hDate = hDate.Add(TimeSpan.FromDays(BaseHolidayOffsetDays));
			}
			else
			{
				if (Month > 0)
				{
					int year = today.Year;
					if (specificYear != null) year = specificYear.Value;

					if (Day > 0)
					{
						// This throws ArgumentOutOfRangeException for a day that does not exist in
						// that month or year, for example 29 February in a non-leap year.
						hDate = new DateTime(year, Month, Day);
					}
					else if (Week > 0)
					{
						hDate = UniversalDateTime.DateByWeekAndDay(year, Month, DayOfWeek, Week);
					}
				}
			}

			// DateTime.MinValue is returned when neither form is set. That is 1 January, so such a
			// definition matches 1 January in the month/day comparisons.
			return hDate;
		}

		public static HolidayDefinition Parse(string def)
		{
			return null;
		}
	}



	public class HolidayDefinitions : List<HolidayDefinition>
	{
		#region Instance methods

		private HolidayDefinitions()
		{ }

		public bool IsHoliday(DateTime date, IEnumerable<string> observedHolidays, int year, out HolidayDefinition holidayDef)
		{
			return isHoliday(date, observedHolidays, year, out holidayDef);
		}

		public bool IsHoliday(DateTime date, IEnumerable<string> observedHolidays)
		{
			HolidayDefinition temp;
			return isHoliday(date, observedHolidays, null, out temp);
		}

		public bool IsHoliday(DateTime date, IEnumerable<string> observedHolidays, int year)
		{
			HolidayDefinition temp;
			return isHoliday(date, observedHolidays, year, out temp);
		}


		public HolidayDefinition this[string name]
		{
			get
			{
				foreach (HolidayDefinition hd in this)
				{
					if (hd.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						return hd;
					}
				}
				return null;
			}
		}


		public bool Confirm(string name) 
		{
			HolidayDefinition definition = this[name];
			return (definition != null);
		}

		#endregion

		#region Static methods

		public static HolidayDefinitions Create(HolidayDefinitionConfigurationSection section)
		{
			HolidayDefinitions hd = new HolidayDefinitions();

			if (section != null)
			{
				foreach (HolidayDefinitionConfigurationElement hdElement in section.Holidays)
				{
					hd.Add(new HolidayDefinition(hdElement));
				}
			}

			// Every Holidays enum value that has no configured definition of the same name gets a
			// built-in definition flagged Internal. Internal definitions follow the FRB rule for
			// Friday observance.
			foreach (Holidays item in Enum.GetValues(typeof(Holidays)))
			{
				switch (item)
				{
					case Holidays.None:
					case Holidays.All:
						break;
					default:
						// Names are matched ignoring case. A configured entry whose name matches a
						// built-in holiday replaces that built-in one.
						if (!hd.Confirm(item.ToString()))
						{
							HolidayDefinition holReg = new HolidayDefinition(item.ToString(), item, 0);
							holReg.Internal = true;
							hd.Add(holReg);
						}
						break;
				}
			}

			return hd;
		}

		public static HolidayDefinitions Create()
		{
			HolidayDefinitionConfigurationSection section = HolidayDefinitionConfigurationSection.GetSection();

			return Create(section);
		}

		#endregion


		private bool isHoliday(DateTime date, IEnumerable<string> observedHolidays, int? specificYear, out HolidayDefinition holidayDef)
		{
			HolidayDefinition hDef = null; ;

			// This checks for an empty observed list without counting it. An empty list means no
			// date is a holiday, and no holiday dates are calculated.
			if (observedHolidays.GetEnumerator().MoveNext()) //detect if holidays collection is empty (works for IEnumerable<T> as well)
			{
				// List.Find returns the first match in list order. Configured definitions are
				// added before the built-in ones, so a configured definition with the same name
				// takes priority.
				hDef = Find(delegate (HolidayDefinition hd)
				{
					DateTime hDate;
					if (specificYear != null)
					{
						hDate = hd.GetDate(specificYear.Value);
					}
					else
					{
						hDate = hd.GetDate();
					}

					// Only month and day are compared. With no specificYear, the date comes from
					// the next occurrence or the current year, so a movable holiday may match on a
					// different year's date.
					return ((hDate.Month == date.Month)
						&& (hDate.Day == date.Day)
						&& (observedHolidays.Contains(hd.Name, StringComparer.OrdinalIgnoreCase)));
				});
			}

			if (hDef == null)
			{
				holidayDef = hDef;
				return false;
			}
			else
			{
				holidayDef = hDef;
				return true;
			}
		}
	}



	public class HostNameLocalIdResolver : IIdResolver
	{
		#region IIdResolver Members

		public string DetermineLocalId()
		{
			return Environment.MachineName;
		}

		#endregion
	}



	[Serializable()]
	public abstract class BindableBase : MarshalByRefObject, INotifyPropertyChanged
	{
		[NonSerialized()]
		private PropertyChangedEventHandler _nonSerializableHandlers = null;

		private PropertyChangedEventHandler _serializableHandlers = null;


		protected virtual void OnPropertyChanged(AttributeStateChangeEventArgs e)
		{
			// When SuppressChangeNotification is set, no handler runs. The serializable handlers
			// are called first.
			if (!e.SuppressChangeNotification)
			{
				if (_serializableHandlers != null)
				{
					_serializableHandlers(this, e);
				}

				if (_nonSerializableHandlers != null)
				{
					_nonSerializableHandlers(this, e);
				}
			}
		}



		/// <summary>
		/// Returning null gives this remoted object an unlimited lease.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}



		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// Public handlers on a serializable or static type are kept with the object when
				// it is serialized. All others are held in the [NonSerialized] field and are lost
				// when it is serialized.
				if ((value.Method.IsPublic) && ((value.Method.DeclaringType.IsSerializable) || value.Method.IsStatic))
				{
					_serializableHandlers += value;
				}
				else
				{
					_nonSerializableHandlers += value;
				}
			}
			remove
			{
				// Removal has to use the same test as add, or the handler would be looked for in
				// the wrong list.
				if ((value.Method.IsPublic) && ((value.Method.DeclaringType.IsSerializable) || value.Method.IsStatic))
				{
					_serializableHandlers -= value;
				}
				else
				{
					_nonSerializableHandlers -= value;
				}
			}
		}

		#endregion
	}




	/// <summary>
	/// Provide a class for managing a basic business calendar that overlays
	/// a logic holiday scheduling mechanism.
	/// </summary>
	public class BusinessSchedule
	{
		public const string DayDateTimeFmt = "ddd, MM/dd/yyyy hh:mm:ss.fff";
		#region Local instance/static vars

		private static ILog _log = LogManager.GetLogger(typeof(BusinessSchedule));
		private DayOfWeek[] _businessDays = new DayOfWeek[] {	DayOfWeek.Monday,
					DayOfWeek.Tuesday,
					DayOfWeek.Wednesday,
					DayOfWeek.Thursday,
					DayOfWeek.Friday};
		private List<string> _holidaySchedule = new List<string>();
		private TimeSpan _cutoffTime = TimeSpan.Zero;
		private HolidayDefinitions _definedHolidays = HolidayDefinitions.Create();
		private bool _useFrbHolidayLogic = false;

		private List<string> _operationalDays = new List<string>();

		#endregion


		#region Constructor methods

		public BusinessSchedule(string	businessDaysOfWeek,
						Holidays		holidaySchedule,
						TimeSpan		cutoffTime)
		{
			_businessDays = ParseDaysOfWeek(businessDaysOfWeek);
			_holidaySchedule = getHolidaySchedule(holidaySchedule);
			_cutoffTime = cutoffTime;
		}

		public BusinessSchedule(DayOfWeek[]		businessDays, 
						Holidays				holidaySchedule,
						TimeSpan				cutoffTime)
		{
			_businessDays = businessDays;
			_holidaySchedule = getHolidaySchedule(holidaySchedule);
			_cutoffTime = cutoffTime;
		}

		public BusinessSchedule(string			businessDaysOfWeek,
						string					holidaySchedule,
						TimeSpan				cutoffTime)
		{
			_businessDays = ParseDaysOfWeek(businessDaysOfWeek);
			_holidaySchedule = getHolidaySchedule(holidaySchedule);
			_cutoffTime = cutoffTime;
		}

		public BusinessSchedule(string	businessDaysOfWeek,
				string					holidaySchedule,
				TimeSpan				cutoffTime,
				bool					useFrbHolidayLogic)
		{
			_businessDays = ParseDaysOfWeek(businessDaysOfWeek);
			_holidaySchedule = getHolidaySchedule(holidaySchedule);
			_cutoffTime = cutoffTime;
			_useFrbHolidayLogic = useFrbHolidayLogic;
		}

		public BusinessSchedule(string businessDaysOfWeek, string holidaySchedule, TimeSpan cutoffTime, bool useFrbHolidayLogic, string operationalDays)
		{
			_businessDays = ParseDaysOfWeek(businessDaysOfWeek);
			_holidaySchedule = getHolidaySchedule(holidaySchedule);
			_operationalDays = getHolidaySchedule(operationalDays);
			_cutoffTime = cutoffTime;
			_useFrbHolidayLogic = useFrbHolidayLogic;
		}

		public BusinessSchedule(string businessDaysOfWeek, Holidays holidaySchedule, TimeSpan cutoffTime, bool useFrbHolidayLogic)
		{
			_businessDays = ParseDaysOfWeek(businessDaysOfWeek);
			_holidaySchedule = getHolidaySchedule(holidaySchedule);
			_cutoffTime = cutoffTime;
			_useFrbHolidayLogic = useFrbHolidayLogic;
		}

		#endregion


		#region Public properties

		public List<string> HolidaySchedule
		{
			get { return _holidaySchedule; }
		}

		public DayOfWeek[] BusinessDays
		{
			get { return _businessDays; }
		}

		public TimeSpan CutoffTime
		{
			get { return _cutoffTime; }
		}

		public bool UseFrbHolidayLogic
		{
			get { return _useFrbHolidayLogic; }
		}

		#endregion


		#region Public methods

		public bool IsTodayABusinessDay()
		{
			return IsABusinessDay(DateTime.Now);
		}

		public bool IsABusinessDay(DateTime date)
		{
			StringBuilder report = null;
			return IsABusinessDay(date, ref report);
		}

		public bool IsABusinessDay(DateTime date, ref StringBuilder report)
		{
			var isTrackingReport = (report != null);

			bool weekDayResult = _businessDays.Contains(date.DayOfWeek);
			if(isTrackingReport) report.AppendFormat("[{0}] is {1}a configured business week day ({2})\n", date.ToString(DayDateTimeFmt), (weekDayResult ? string.Empty : "NOT "), Utilities.FormatDaysOfWeek(_businessDays));

			bool opDayResult = isOperationalDay(date, out HolidayDefinition priChkDef);
			if (isTrackingReport) report.AppendFormat("[{0}] is {1}a configured operational day ({2})\n", date.ToString(DayDateTimeFmt), (opDayResult ? string.Empty : "NOT "), string.Join(",", _operationalDays));
			// A day that is not in the configured weekdays, or that fails the operational-day
			// check, can never become a business day through the holiday rules below.
			weekDayResult &= opDayResult;

			// A non-null priChkDef means the date matched a named holiday listed as an operational
			// day. That forces the date to count as operational, so every holiday check below is
			// skipped.
			if (weekDayResult && priChkDef == null)
			{
				//no explicitly defined operational day, so continue with holiday calculations
				HolidayDefinition holidayDef;
				bool holidayResult = _definedHolidays.IsHoliday(date, _holidaySchedule, date.Year, out holidayDef) || _holidaySchedule.Contains(date.ToString("MM/dd/yyyy"));
				if (isTrackingReport) report.AppendFormat("[{0}] is {1}a configured holiday ({2})\n", date.ToString(DayDateTimeFmt), (holidayResult ? string.Empty : "NOT "), string.Join(",", _holidaySchedule));
				weekDayResult &= !holidayResult;

				// Friday observance uses Saturday's date. If Saturday matches an observed holiday,
				// this Friday is treated as the day off.
				if (date.DayOfWeek == DayOfWeek.Friday)
				{
					DateTime temp = date.AddDays(1);
					holidayResult = _definedHolidays.IsHoliday(temp, _holidaySchedule, temp.Year, out holidayDef);
					// Built-in holidays, and Saturdays with no match, follow the FRB flag. When it
					// is set, a Saturday holiday does not move to Friday. For these, holidayResult
					// can only be switched off, never on.
					if ((holidayDef == null) || (holidayDef.Internal))
					{
						holidayResult &= !_useFrbHolidayLogic;
					}
					else
					{
						// A configured holiday decides for itself through ObserveOnFriday, and the
						// FRB flag is ignored. The value is used even when the holiday matched, so
						// ObserveOnFriday = false clears a true holidayResult.
						holidayResult = holidayDef.ObserveOnFriday;
					}
					weekDayResult &= !holidayResult;

					string message = String.Format("[{0}] is {1}a holiday, because one of [{2}] is a holiday tomorrow and today is Friday (and we're not using FRB logic)",
						date.ToString(DayDateTimeFmt), ((holidayResult) ? string.Empty : "NOT "), String.Join(",", _holidaySchedule));
									
					if(isTrackingReport) report.AppendLine(message);
					if (!weekDayResult && _log.IsDebugEnabled)
					{
						_log.Debug(message);
					}
				}
				else
				{
					if (isTrackingReport)
					{
						string message = string.Format("[{0}] is NOT a holiday, because either the holiday definition indicates it is not observed on Friday, or UseFrbHolidayLogic is enabled.", date.ToString(DayDateTimeFmt));
					}
				}

				// Monday observance uses Sunday's date. At this point holidayDef still holds the
				// result of the last lookup: the Saturday check on a Friday, or the same-day check
				// otherwise. That is what the condition below tests.
				if (date.DayOfWeek == DayOfWeek.Monday) //a holiday may land one day before a Monday that needs to be observed
				{
					// Sunday's year is used so that a Monday 1 January checks Easter of the
					// previous year.
					DateTime desiredEasterDay = UniversalDateTime.EasterDay(date.AddDays(-1).Year);

					// The Sunday check is skipped only when Sunday is Easter and the current
					// holidayDef does not opt into Monday observance. This keeps Easter from
					// moving to Easter Monday in the usual case.
					if (((holidayDef != null) && (holidayDef.ObserveOnMonday)) || (date.AddDays(-1).Date != desiredEasterDay.Date))
					{
						DateTime previousDate = date.AddDays(-1);
						holidayResult = _definedHolidays.IsHoliday(previousDate, _holidaySchedule, previousDate.Year, out holidayDef);

						// When Sunday matches a holiday, ObserveOnMonday decides the result. With
						// no match, holidayResult keeps the false value from IsHoliday.
						if (holidayDef != null)
						{
							holidayResult = holidayDef.ObserveOnMonday;
						}
						// Results only ever AND into weekDayResult. A false from any earlier step
						// is never undone here.
						weekDayResult &= !holidayResult;

						string message = String.Format("[{0}] is {1}a holiday, because one of [{2}] was a holiday yesterday and today is Monday",
							date.ToString(DayDateTimeFmt), ((holidayResult) ? string.Empty : "NOT "), String.Join(",", _holidaySchedule));

						if (isTrackingReport) report.AppendLine(message);

						if (!weekDayResult && _log.IsDebugEnabled)
						{
							_log.Debug(message);
						}
					}
				}
				else
				{
					if (isTrackingReport)
					{
						string message = string.Format("[{0}] is NOT a holiday, because the holiday definition indicates it is not observed on Monday.", date.ToString(DayDateTimeFmt));
					}
				}
			}

			return weekDayResult;
		}


		/// <summary>
		/// Given a start date and adjusting for the current day if the cutoff time has expired,
		/// determine the next day representing a business day.  Handle holidays as well.
		/// </summary>
		public DateTime GetBusinessDay()
		{
			return GetBusinessDayFrom(DateTime.Now);
		}


		/// <summary>
		/// Given a start date and adjusting for the current day if the cutoff time has expired,
		/// determine the next day representing a business day.  Handle holidays as well.
		/// </summary>
		public DateTime GetBusinessDayFrom(DateTime startDay)
		{
			DateTime businessDay = startDay;

			// A date that is a business day but has no cutoff (zero) is returned unchanged,
			// including its time of day.
			if (IsABusinessDay(startDay))
			{
				//It's a business day..
				if (CutoffTime > new TimeSpan(0, 0, 0)) //if the cutofftime is still 00:00:00, it means the day has just started.
				{
					// The check is strictly greater than the cutoff, so a time exactly at the
					// cutoff still counts as today. The date moves forward with its time of day
					// kept.
					if (businessDay.TimeOfDay > CutoffTime) //if the cutoff time has passed, jump to tommorow's schedule
					{
						businessDay = businessDay.AddDays(1);

						while (!IsABusinessDay(businessDay))
						{
							// A Sunday that is itself an observed holiday also skips Monday. This
							// avoids testing a Monday that would be the observed day.
							if (businessDay.DayOfWeek == DayOfWeek.Sunday)
							{
								if (_definedHolidays.IsHoliday(businessDay, _holidaySchedule, businessDay.Year))
								{
									businessDay = businessDay.AddDays(1);
								}
							}
							businessDay = businessDay.AddDays(1);
						}
					}
				}
			}
			else
			{
				// When the start is a Sunday that is itself an observed holiday, the loop begins
				// on Tuesday and Monday is never tested.
				if ((businessDay.DayOfWeek == DayOfWeek.Sunday) && _definedHolidays.IsHoliday(businessDay, _holidaySchedule, businessDay.Year))
				{
					businessDay = businessDay.AddDays(1);
				}
				businessDay = businessDay.AddDays(1);

				// If no later date can be a business day, for example with no business weekdays or
				// operational days that never match again, the search runs to DateTime's last date
				// and AddDays throws ArgumentOutOfRangeException.
				while (!IsABusinessDay(businessDay))
				{
					if (businessDay.DayOfWeek == DayOfWeek.Sunday)
					{
						if (_definedHolidays.IsHoliday(businessDay, _holidaySchedule, businessDay.Year))
						{
							businessDay = businessDay.AddDays(1);
						}
					}
					businessDay = businessDay.AddDays(1);
				}
			}
			return businessDay;
		}

		public bool IsOperationalDay(DateTime date)
		{
			HolidayDefinition holidayDef;
			return isOperationalDay(date, out holidayDef);
		}

		/// <summary>
		/// With no entries, every date is operational. Otherwise each entry overwrites result, so
		/// only the last entry that applies decides the outcome. For example, "01/02/2024,all"
		/// makes every date operational.
		/// </summary>
		private bool isOperationalDay(DateTime date, out HolidayDefinition holidayDef)
		{
			var result = true;
			holidayDef = null;

			if (_operationalDays.Count == 0)
			{
				result = true; //no configuration, assume all days are operational days
			}
			else
			{
				foreach (var opDay in _operationalDays)
				{
					string[] dayDef = opDay.Split('/');

					// A dated entry requires the exact year. Every other date is treated as
					// non-operational, unless a later entry changes the result.
					if (dayDef.Length > 1) //well, it *should* be at least size 2
					{
						DateTime definedDate;

						// An entry that contains "/" but does not parse leaves the previous result
						// unchanged.
						if (DateTime.TryParse(opDay, out definedDate))
						{
							result = (definedDate.Month == date.Month && definedDate.Day == date.Day && definedDate.Year == date.Year);
						}
					}
					else if (opDay.Equals("all", StringComparison.OrdinalIgnoreCase) || opDay.Equals("none", StringComparison.OrdinalIgnoreCase))
					{
						result = true;
					}
					else
					{
						// A named-holiday entry matches any listed holiday that falls on this
						// date, not just this entry. holidayDef is set only when there is a match.
						var match = _definedHolidays.Find((hd) => {
							var holidayDate = hd.GetDate(date.Year);
							return (holidayDate.Month == date.Month) && (holidayDate.Day == date.Day) && _operationalDays.Contains(hd.Name, StringComparer.OrdinalIgnoreCase);
						});

						result = match != null;
						if (result)
							holidayDef = match;
					}
				}
			}

			if (_log.IsDebugEnabled)
			{
				_log.DebugFormat("[{0}] is{1} an operational day", date.ToString("MM/dd/yyyy"), result ? string.Empty : " not");
			}


			return result;
		}

		#endregion


		#region Private methods

		private List<string> getHolidaySchedule(Holidays holidays)
		{
			List<string> results = new List<string>();

			// All lists every definition, including configured ones that have no enum flag.
			// Otherwise only the listed enum flags are used.
			if (holidays == Holidays.All)
			{
				foreach (HolidayDefinition definition in _definedHolidays)
				{
					results.Add(definition.Name);
				}
				return results;
			}

			if (holidays != Holidays.None)
			{
				if ((holidays & Holidays.ChristmasDay) == Holidays.ChristmasDay)
					results.Add(Holidays.ChristmasDay.ToString());
				if ((holidays & Holidays.ColumbusDay) == Holidays.ColumbusDay)
					results.Add(Holidays.ColumbusDay.ToString());
				if ((holidays & Holidays.EasterDay) == Holidays.EasterDay)
					results.Add(Holidays.EasterDay.ToString());
				if ((holidays & Holidays.IndependenceDay) == Holidays.IndependenceDay)
					results.Add(Holidays.IndependenceDay.ToString());
				if ((holidays & Holidays.LaborDay) == Holidays.LaborDay)
					results.Add(Holidays.LaborDay.ToString());
				if ((holidays & Holidays.MartinLutherKingDay) == Holidays.MartinLutherKingDay)
					results.Add(Holidays.MartinLutherKingDay.ToString());
				if ((holidays & Holidays.MemorialDay) == Holidays.MemorialDay)
					results.Add(Holidays.MemorialDay.ToString());
				if ((holidays & Holidays.NewYearsDay) == Holidays.NewYearsDay)
					results.Add(Holidays.NewYearsDay.ToString());
				if ((holidays & Holidays.PresidentsDay) == Holidays.PresidentsDay)
					results.Add(Holidays.PresidentsDay.ToString());
				if ((holidays & Holidays.ThanksgivingDay) == Holidays.ThanksgivingDay)
					results.Add(Holidays.ThanksgivingDay.ToString());
				if ((holidays & Holidays.VeteransDay) == Holidays.VeteransDay)
					results.Add(Holidays.VeteransDay.ToString());
			}

			return results;
		}

		private List<string> getHolidaySchedule(string holidaysCsv)
		{
			List<string> results = new List<string>();

			if ( !String.IsNullOrWhiteSpace(holidaysCsv) )
			{
				// Both commas and semicolons separate entries. Each entry is trimmed before it is
				// classified.
				string[] compares = holidaysCsv.Split(',', ';');
				string compare;
				for (int i = 0; i < compares.Count(); i++)
				{
					compare = compares[i].Trim();

					// Dates are stored in MM/dd/yyyy form. These strings do not match any
					// HolidayDefinition name, so they are matched against the date directly.
					if (compare.Contains("/")) //definitely a specific date holiday notation
					{
						DateTime parsedDate;
						if (DateTime.TryParse(compare, out parsedDate))
						{
							results.Add(parsedDate.ToString("MM/dd/yyyy"));
						}
					}
					else if (compare.Equals("all", StringComparison.OrdinalIgnoreCase))
					{
						foreach (var hd in _definedHolidays)
						{
							results.Add(hd.Name);
						}
					}
					else if (compare.Equals("none", StringComparison.OrdinalIgnoreCase))
					{
						//do nothing..no results and hence no holidays
					}
					else
					{
						//check to see if this is a defined holiday...
						if (_definedHolidays.Confirm(compare))
						{
							// The name is stored as written, with its original casing. Later
							// lookups compare names ignoring case.
							results.Add(compare);
						}
						else
						{
							_log.WarnFormat("The provided holiday schedule specifies an undefined holiday name that is not a valid date: [{0}]", compare);
						}
					}
				}
			}
			return results;
		}

		#endregion


		#region Static support methods

		public static DayOfWeek[] ParseDaysOfWeek(string businessDaysOfWeek)
		{
			if (businessDaysOfWeek != null && !Utilities.IsNullOrEmpty(businessDaysOfWeek))
			{
				List<DayOfWeek> list = new List<DayOfWeek>();
				string[] daysOfWeek = businessDaysOfWeek.Split(',');
				if (daysOfWeek.Length > 0)
				{
					foreach (string tDayOfWeek in daysOfWeek)
					{
						string day = tDayOfWeek.Trim();

						// A "*" anywhere returns all seven days at once. Entries after it are
						// ignored, even invalid ones.
						if (day == "*")
						{
							list.Add(DayOfWeek.Sunday);
							list.Add(DayOfWeek.Monday);
							list.Add(DayOfWeek.Tuesday);
							list.Add(DayOfWeek.Wednesday);
							list.Add(DayOfWeek.Thursday);
							list.Add(DayOfWeek.Friday);
							list.Add(DayOfWeek.Saturday);
							return list.ToArray();
						}

						DayOfWeek result;
						// Enum.TryParse accepts numbers. IsDefined rejects values outside 0-6, for
						// example "7". Duplicates are dropped.
						if (Enum.TryParse(day, out result) && Enum.IsDefined(typeof(DayOfWeek), result))
						{
							if (!list.Contains(result))
								list.Add(result);
						}
						else
						{
							// One bad entry rejects the whole string.
							throw new ArgumentOutOfRangeException("businessDaysOfWeek", String.Format("Invalid value in businessDaysOfWeek: [{0}]; range should be 0-6 or some combo of Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday", tDayOfWeek));
						}
					}
				}

				// The sort orders days Sunday first, by enum value, no matter what order they were
				// given in.
				list.Sort();
				return list.ToArray();
			}
			else
			{
				return new DayOfWeek[] {	DayOfWeek.Monday,
								DayOfWeek.Tuesday,
								DayOfWeek.Wednesday,
								DayOfWeek.Thursday,
								DayOfWeek.Friday	};
			}
		}

		#endregion
	}
}
