/*
 * Maps the holiday definitions of an application configuration file onto typed objects through
 * System.Configuration. The section has one required holidayDefs collection. Each holidayDef entry
 * in it becomes a HolidayDefinitionConfigurationElement keyed by its name attribute. An entry
 * gives a date in one of three forms: a day of a month, a weekday in a numbered week of a month,
 * or an offset in days from another holiday. ToString turns whichever form is set into a readable
 * phrase, and callers reach the data through the static GetSection methods, which return null when
 * no matching section is found.
 */
using System;
using System.Configuration;
using System.Text;
using System.Xml.Serialization;

using log4net;

using RalmeNex.Configuration;

namespace RalmeNex.Configuration
{
    /// <summary>
    /// Every property is registered once in the static constructor and then read or written through
    /// the base indexer with its shared ConfigurationProperty descriptor.
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "HolidayDefinition")]
    public class HolidayDefinitionConfigurationElement : ConfigurationElement
    {
        #region --- members ---
        /// <summary>
        /// These are the attribute names as they appear in the configuration XML. Both the
        /// descriptors and the attribute on Name use them, so renaming one changes the accepted
        /// markup.
        /// </summary>
        private const string NameAttr = "name";
        private const string BaseHolidayAttr = "baseHoliday";
        private const string BaseHolidayOffsetAttr = "baseHolidayOffsetDays";
        private const string MonthAttr = "month";
        private const string DayAttr = "day";
        private const string WeekAttr = "week";
        private const string DayOfWeekAttr = "dayOfWeek";
        private const string ObserveOnFridayAttr = "observeOnFriday";
        private const string ObserveOnMondayAttr = "observeOnMonday";

        private static ConfigurationProperty _name;
        private static ConfigurationProperty _baseHoliday;
        private static ConfigurationProperty _baseHolidayOffset;
        private static ConfigurationProperty _month;
        private static ConfigurationProperty _day;
        private static ConfigurationProperty _week;
        private static ConfigurationProperty _dayOfWeek;
        private static ConfigurationProperty _observeOnFriday;
        private static ConfigurationProperty _observeOnMonday;

        private static ConfigurationPropertyCollection _props;
        #endregion  --- members ---

        /// <summary>
        /// Builds the shared descriptors once per type. Only name is required. An entry with just a
        /// name therefore reads as month 0, day 0, week 0, Sunday, no base holiday, and observed on
        /// both Friday and Monday.
        /// </summary>
        static HolidayDefinitionConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();
            _name = new ConfigurationProperty(NameAttr, typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            _baseHoliday = new ConfigurationProperty(BaseHolidayAttr, typeof(Holidays), Holidays.None, ConfigurationPropertyOptions.None);
            _baseHolidayOffset = new ConfigurationProperty(BaseHolidayOffsetAttr, typeof(int), 0, ConfigurationPropertyOptions.None);
            _month = new ConfigurationProperty(MonthAttr, typeof(int), 0, ConfigurationPropertyOptions.None);
            _day = new ConfigurationProperty(DayAttr, typeof(int), 0, ConfigurationPropertyOptions.None);
            _week = new ConfigurationProperty(WeekAttr, typeof(int), 0, ConfigurationPropertyOptions.None);
            _dayOfWeek = new ConfigurationProperty(DayOfWeekAttr, typeof(DayOfWeek), DayOfWeek.Sunday, ConfigurationPropertyOptions.None);
            _observeOnFriday = new ConfigurationProperty(ObserveOnFridayAttr, typeof(bool), true, ConfigurationPropertyOptions.None);
            _observeOnMonday = new ConfigurationProperty(ObserveOnMondayAttr, typeof(bool), true, ConfigurationPropertyOptions.None);

            _props.Add(_name);
            _props.Add(_baseHoliday);
            _props.Add(_baseHolidayOffset);
            _props.Add(_month);
            _props.Add(_day);
            _props.Add(_week);
            _props.Add(_dayOfWeek);
            _props.Add(_observeOnFriday);
            _props.Add(_observeOnMonday);
        }

        private ILog _log = LogManager.GetLogger(typeof(HolidayDefinitionConfigurationElement));

        /// <summary>
        /// Hands the configuration runtime the static descriptors built in the static constructor;
        /// every instance shares them.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }


        /// <summary>
        /// Required at load time. The collection also uses it as the map key, and GetElementByName
        /// matches against it.
        /// </summary>
        [ConfigurationProperty(NameAttr, IsRequired = true)]
        public string Name
        {
            get
            {
                return (string)this[_name];
            }

            set
            {
                this[_name] = value;
            }
        }

        /// <summary>
        /// Holidays.None, the default, makes ToString describe the date through Month, Day, Week
        /// and DayOfWeek. Any other value switches it to the offset form.
        /// </summary>
        public Holidays BaseHoliday
        {
            get
            {
                return (Holidays)this[_baseHoliday];
            }
            set
            {
                this[_baseHoliday] = value;
            }
        }

        /// <summary>
        /// A signed day count relative to BaseHoliday. ToString prints its absolute value, words
        /// positive values as after, and words zero or negative values as before.
        /// </summary>
        public int BaseHolidayOffsetDays
        {
            get
            {
                return (int)this[_baseHolidayOffset];
            }
            set
            {
                this[_baseHolidayOffset] = value;
            }
        }

        public int Month
        {
            get
            {
                return (int)this[_month];
            }
            set
            {
                this[_month] = value;
            }
        }

        public int Day
        {
            get
            {
                return (int)this[_day];
            }
            set
            {
                this[_day] = value;
            }
        }

        /// <summary>
        /// ToString only reads this when Month is positive and Day is not.
        /// </summary>
        public int Week
        {
            get
            {
                return (int)this[_week];
            }
            set
            {
                this[_week] = value;
            }
        }

        public DayOfWeek DayOfWeek
        {
            get
            {
                return (DayOfWeek)this[_dayOfWeek];
            }
            set
            {
                this[_dayOfWeek] = value;
            }
        }

        public bool ObserveOnFriday
        {
            get
            {
                return (bool)this[_observeOnFriday];
            }
            set
            {
                this[_observeOnFriday] = value;
            }
        }
        public bool ObserveOnMonday
        {
            get
            {
                return (bool)this[_observeOnMonday];
            }
            set
            {
                this[_observeOnMonday] = value;
            }
        }


        /// <summary>
        /// With no base holiday, month 11, day 0, week 4 and Thursday, this yields "Thursday of
        /// week 4 in month 11". Setting day 11 instead yields "Day 11 of month 11". A month of zero
        /// or less leaves the date part empty, so only the observance suffixes can appear.
        /// </summary>
        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();
            if (BaseHoliday == Holidays.None)
            {
                if (Month > 0)
                {
                    if (Day > 0)
                    {
                        retVal.AppendFormat("Day {0} of month {1}", Day, Month);
                    }
                    else
                    {
                        retVal.AppendFormat("{0} of week {1} in month {2}", DayOfWeek, Week, Month);
                    }
                }
            }
            else
            {
                // An offset of -2 reads "2 days before" followed by the base holiday's enum name.
                // An offset of 0 reads "0 days before".
                retVal.AppendFormat("{0} days {1} {2}", Math.Abs(BaseHolidayOffsetDays), BaseHolidayOffsetDays > 0 ? "after" : "before", BaseHoliday.ToString());
            }
            // The suffixes follow either date form, and both can appear together.
            if (!ObserveOnFriday)
                retVal.AppendFormat(" (not observed on Friday)");
            if (!ObserveOnMonday)
                retVal.AppendFormat(" (not observed on Monday)");
            return retVal.ToString();
        }

    }

    /// <summary>
    /// A basic map, so the XML lists holidayDef entries directly without add, remove or clear
    /// directives. Each entry is keyed by its Name.
    /// </summary>
    [ConfigurationCollection(typeof(HolidayDefinitionConfigurationElement), CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class HolidayDefinitionConfigurationElements : ConfigurationElementCollection
    {
        /// <summary>
        /// Left empty because the collection has no attributes of its own, only child elements.
        /// </summary>
        private static ConfigurationPropertyCollection _props;

        static HolidayDefinitionConfigurationElements()
        {
            _props = new ConfigurationPropertyCollection();
        }

        /// <summary>
        /// Scans the elements in order, comparing names ignoring case, and returns the first match
        /// or null. Every element must have a non-null Name, because Equals is called on it.
        /// </summary>
        public HolidayDefinitionConfigurationElement GetElementByName(string name)
        {
            foreach (HolidayDefinitionConfigurationElement element in this)
            {
                if (element.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return element;
            }
            return null;
        }

        /// <summary>
        /// The tag each child element must carry in the XML.
        /// </summary>
        protected override string ElementName
        {
            get
            {
                return "holidayDef";
            }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HolidayDefinitionConfigurationElement();
        }

        /// <summary>
        /// The Name doubles as the map key. An element of any other type gets a null key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            HolidayDefinitionConfigurationElement holidayDefElement = element as HolidayDefinitionConfigurationElement;
            if (holidayDefElement != null)
            {
                return holidayDefElement.Name;
            }

            return null;
        }
    }

    public class HolidayDefinitionConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// GetSection() uses this value both as the appSettings key and as the fallback section
        /// name.
        /// </summary>
        public static readonly string DefaultConfigSectionName = "jaguar.holidays";

        public static readonly string HolidayDefinitionSectionSettingName = "jaguar.holidays.section";

        private static ConfigurationProperty _holidays;

        private static ConfigurationPropertyCollection _props;

        static HolidayDefinitionConfigurationSection()
        {
            _props = new ConfigurationPropertyCollection();
            // Marked required, so a section without holidayDefs fails to load.
            _holidays = new ConfigurationProperty("holidayDefs", typeof(HolidayDefinitionConfigurationElements), null, ConfigurationPropertyOptions.IsRequired);
            _props.Add(_holidays);
        }

        [ConfigurationProperty("holidayDefs", IsRequired = true)]
        public HolidayDefinitionConfigurationElements Holidays
        {
            get
            {
                return (HolidayDefinitionConfigurationElements)this[_holidays];
            }
            set
            {
                this[_holidays] = value;
            }
        }

        /// <summary>
        /// Reads the appSettings entry keyed jaguar.holidays. If it holds a name, for example
        /// myHolidays, that section is loaded. If the entry is missing or empty, the section named
        /// jaguar.holidays itself is loaded.
        /// </summary>
        public static HolidayDefinitionConfigurationSection GetSection()
        {
            string configSectionName = ConfigurationManager.AppSettings[DefaultConfigSectionName];
            if (string.IsNullOrEmpty(configSectionName))
                return GetSection(DefaultConfigSectionName);
            else
                return GetSection(configSectionName);
        }

        /// <summary>
        /// The as cast yields null both when no section has this name and when the section is of
        /// another type, so callers must check for null.
        /// </summary>
        public static HolidayDefinitionConfigurationSection GetSection(string name)
        {
            return ConfigurationManager.GetSection(name) as HolidayDefinitionConfigurationSection;
        }
    }
}
