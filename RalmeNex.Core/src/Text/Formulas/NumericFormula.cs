/*
 * A counter formula that yields the next number of a padded sequence on each evaluation.
 * OnInitialize reads up to eight comma-separated arguments from the parenthesised part of
 * Declaration: length, pad character, pad side, increment, start, end, time-limit type and name.
 * OnEvaluate returns the start value first, then steps by the increment. It goes back to the start
 * when the end, the digit length or the int range would be passed, or when ShouldTimeRollover
 * reports a new hour, day or month. OnWriteXml and OnReadXml store and restore this state as
 * attributes, so a saved counter resumes where it stopped.
 */
using System;
using System.Data.SqlClient;
using System.Transactions;
using System.Xml;

namespace RalmeNex.Text.Formulas
{
    [Serializable]
    public class NumericFormula : ReplacementFormula
    {
        public override void OnInitialize() {
            Name = string.Empty;
            _pad = '0';
            _padSide = "L";
            // Default length is the digit count of int.MaxValue, which is 10.
            _length = int.MaxValue.ToString().Length;
            _start = 1;
            _end = int.MaxValue;
            _increment = 1;
            _timeLimitType = "N";

            int i = Declaration.IndexOf("(");
            if (i > -1) {
                // The length Declaration.Length - 2 - i drops the final character, expected to be
                // the closing parenthesis: for "X(5,0,L)" i is 1 and Substring(2, 5) gives
                // "5,0,L". Arguments are not trimmed.
                string[] args = Declaration.Substring((i + 1), (Declaration.Length - 2 - i)).Split(',');
                for (int a = 0; a < args.Length; a++) {
                    if (a == 0) {
                        // An empty first argument keeps the default length; a failed TryParse logs
                        // and leaves _length at 0, the value TryParse writes on failure.
                        if (!string.IsNullOrEmpty(args[a]) && !Int32.TryParse(args[a], out _length)) {
                            Log.ErrorFormat("Unable to parse length parameter: {0}", args[a]);
                        }
                    }
                    else if (a == 1) {
                        // Only the first character is used; an empty argument has no first
                        // character and throws.
                        _pad = args[a].ToCharArray()[0];
                    }
                    else if (a == 2) {
                        _padSide = args[a].ToUpper();
                        // Any side other than R or L becomes "N", which OnEvaluate treats as no
                        // padding.
                        if (_padSide != "R" && _padSide != "L")
                            _padSide = "N";
                    }
                    else if (a == 3) {
                        if (!int.TryParse(args[a], out _increment)) {
                            Log.ErrorFormat("Unable to parse 'increment size' parameter: {0}", args[a]);
                        }
                        // A failed parse writes 0, so both a bad and a zero increment end up as 1.
                        if (_increment == 0)
                            _increment = 1;
                    }
                    else if (a == 4) {
                        // "max" and "min" in any case map to the int limits; a failed parse logs
                        // and leaves the start at 0.
                        if (args[a].ToLowerInvariant().Equals("max"))
                            _start = int.MaxValue;
                        else if (args[a].ToLowerInvariant().Equals("min"))
                            _start = int.MinValue;
                        else if (!int.TryParse(args[a], out _start)) {
                            Log.ErrorFormat("Unable to parse 'start value' parameter: {0}", args[a]);
                        }
                    }
                    else if (a == 5) {
                        if (args[a].ToLowerInvariant().Equals("max"))
                            _end = int.MaxValue;
                        else if (args[a].ToLowerInvariant().Equals("min"))
                            _end = int.MinValue;
                        else if (!int.TryParse(args[a], out _end)) {
                            Log.ErrorFormat("Unable to parse 'end value' parameter: {0}", args[a]);
                        }

                        // The direction check runs only when an end argument is given, using the
                        // increment and start read before it; increment 1 with start 5 and end 5
                        // is rejected.
                        if (_increment > 0 && !(_start < _end))
                            throw new InvalidOperationException("For positive increments start value must be less than end value.");

                        if (_increment < 0 && !(_start > _end))
                            throw new InvalidOperationException("For negative increments start value must be greater than end value.");
                    }
                    else if (a == 6) {
                        _timeLimitType = args[a];
                        _timeLimitType = _timeLimitType.ToUpperInvariant();
                        if (_timeLimitType != "D" &&
                            _timeLimitType != "H" &&
                            _timeLimitType != "M" &&
                            _timeLimitType != "N") {
                            Log.ErrorFormat("Invalid TimeLimitType: [{0}]; defaulting to 'N'.", _timeLimitType);
                            _timeLimitType = "N";
                        }
                        // The reset time is aligned only when a seventh argument exists; otherwise
                        // it stays at DateTime.MinValue and the type stays N.
                        initializeResetTime();
                    }
                    else if (a == 7) {
                        Name = args[a];
                    }
                }
                // Runs only when the declaration has an argument list; without one _value is not
                // set here although _start is 1, so a new instance starts at 0.
                _value = _start;
            }
        }

        public override string OnEvaluate() {
            // The first call returns the current value as is, with no padding and no time check;
            // padding starts with the second call.
            if (_firstEvaluation) {
                _firstEvaluation = false;
                return _value.ToString();
            }
            else {
                string ret = string.Empty;

                // Tests, before adding, whether _value plus _increment would leave the int range,
                // written as a subtraction so the test itself cannot overflow: with increment 1
                // and _value at int.MaxValue, MaxValue > MaxValue - 1 and the counter returns to
                // the start. Such a reset skips ShouldTimeRollover, which moves _lastTimeReset
                // when true and so is called at most once per evaluation.
                if ((_increment > 0 && (_value > int.MaxValue - _increment)) ||
                    (_increment < 0 && (int.MinValue - _increment > _value))) {                
                        _value = _start;
                        ret = _value.ToString();
                }
                else if (ShouldTimeRollover(DateTime.Now)) {
                    _value = _start;
                    ret = _value.ToString();
                }
                else {
                    _value += _increment;
                    if (_increment > 0) {
                        if (_value > _end)
                            _value = _start;

                        // With length 3 and start 1, 999 steps to 1000, which has four digits, and
                        // the counter returns to 1.
                        if (_value.ToString().Length > _length)
                            _value = _start;
                    }
                    else {
                        if (_value < _end)
                            _value = _start;

                        // One extra character is allowed for the minus sign: with length 3, -999
                        // is kept and -1000 returns to the start.
                        if (_value.ToString().Length > (_length + 1))
                            _value = _start;
                    }
                    ret = _value.ToString();
                }
                // Reset values are padded too; with the default length 10 and pad '0', 42 becomes
                // "0000000042".
                if (_padSide == "L")
                    ret = ret.PadLeft(_length, _pad);
                else if (_padSide == "R")
                    ret = ret.PadRight(_length, _pad);
                return ret;
            }
        }

        protected override void OnReadXml(XmlReader reader)
        {
            // Reads the attribute names OnWriteXml writes; a missing attribute yields null and the
            // parsing calls throw. Name is neither written nor read here.
            string n = reader.GetAttribute("value");
            _value = Int32.Parse(n);
            n = reader.GetAttribute("pad");
            _pad = n.ToCharArray()[0];
            _padSide = reader.GetAttribute("padSide");
            n = reader.GetAttribute("length");
            _length = Int32.Parse(n);
            n = reader.GetAttribute("start");
            _start = Int32.Parse(n);
            n = reader.GetAttribute("end");
            _end = Int32.Parse(n);
            n = reader.GetAttribute("increment");
            _increment = Int32.Parse(n);
            _timeLimitType = reader.GetAttribute("timeLimitType");
            n = reader.GetAttribute("lastTimeReset");
            _lastTimeReset = DateTime.Parse(n);
            n = reader.GetAttribute("firstEvaluation");
            _firstEvaluation = Boolean.Parse(n);
        }

        protected override void OnWriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("value", _value.ToString());
            writer.WriteAttributeString("pad", _pad.ToString());
            writer.WriteAttributeString("padSide", _padSide);
            writer.WriteAttributeString("length", _length.ToString());
            writer.WriteAttributeString("start", _start.ToString());
            writer.WriteAttributeString("end", _end.ToString());
            writer.WriteAttributeString("increment", _increment.ToString());
            writer.WriteAttributeString("timeLimitType", _timeLimitType);
            writer.WriteAttributeString("lastTimeReset", _lastTimeReset.ToString("o"));
            // Storing this flag keeps a restored counter from returning its current value again as
            // if it were the first call.
            writer.WriteAttributeString("firstEvaluation", _firstEvaluation.ToString());
        }

        #region Var Members

        private int _value = 0;
        private char _pad = '\0';
        private string _padSide = null;
        private int _length = 0;
        private int _start = 0;
        private int _end = 0;
        private int _increment = 0;
        private string _timeLimitType = string.Empty;
        private DateTime _lastTimeReset = DateTime.MinValue;
        private bool _firstEvaluation = true;

        #endregion

        #region Public Properties

        public char PadValue {
            get { return _pad; }
        }

        public string PadSide {
            get { return _padSide; }
        }

        public int Length {
            get { return _length; }
        }

        public int StartValue {
            get { return _start; }
        }

        public int EndValue {
            get { return _end; }
        }

        public int Increment {
            get { return _increment; }
        }

        public string TimeLimitType {
            get { return _timeLimitType; }
        }

        public DateTime LastReset {
            get { return _lastTimeReset; }
        }

        #endregion

        #region Non-Public Methods

        /// <summary>
        /// Mutates state. When it returns true, _lastTimeReset has moved forward by whole hours,
        /// days or months. Call it once per evaluation.
        /// </summary>
        public bool ShouldTimeRollover(DateTime now) {
            bool result = false;
            // On the same calendar day only the hourly type can roll, and only once the hour has
            // changed and an hour has passed; the reset time moves forward by whole elapsed hours,
            // so from 09:00 at 11:30 it becomes 11:00.
            if (_timeLimitType == "N")
                return result;

            TimeSpan span = now - _lastTimeReset;
            double multiplier = 0;
            if (_lastTimeReset.Day == now.Day
                && _lastTimeReset.Month == now.Month
                && _lastTimeReset.Year == now.Year) {
                if (_timeLimitType == "H"
                    && _lastTimeReset.Hour != now.Hour
                    && span.TotalHours >= 1) {
                    multiplier = Math.Floor(span.TotalMinutes / 60);
                    _lastTimeReset = _lastTimeReset.AddHours(multiplier);
                    result = true;
                }
            }
            else {
                // On a later day, daily needs 24 hours and moves by whole days: from Monday 00:00
                // at Wednesday 08:00, 3360 minutes floor to 2 days, giving Wednesday 00:00.
                // Monthly rolls when month or year differ and snaps to the first of the current
                // month.
                if (_timeLimitType == "H" && span.TotalHours >= 1) {
                    multiplier = Math.Floor(span.TotalMinutes / 60);
                    _lastTimeReset = _lastTimeReset.AddHours(multiplier);
                    result = true;
                }
                else if (_timeLimitType == "D" && span.TotalDays >= 1) {
                    multiplier = Math.Floor(span.TotalMinutes / 1440);
                    _lastTimeReset = _lastTimeReset.AddDays(multiplier);
                    result = true;
                }
                else if (_timeLimitType == "M"
                    && (now.Month != _lastTimeReset.Month || now.Year != _lastTimeReset.Year)) {
                    _lastTimeReset = new DateTime(now.Year, now.Month, 1, 0, 0, 0);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Aligns the reset time to the start of the current hour, day or month so later rollovers
        /// fall on those boundaries; type N leaves it unchanged.
        /// </summary>
        private void initializeResetTime() {
            DateTime now = DateTime.Now;
            if (_timeLimitType == "H") {
                _lastTimeReset = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            }
            else if (_timeLimitType == "D") {
                _lastTimeReset = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
            }
            else if (_timeLimitType == "M") {
                _lastTimeReset = new DateTime(now.Year, now.Month, 1, 0, 0, 0);
            }
        }

        #endregion
    }
}
