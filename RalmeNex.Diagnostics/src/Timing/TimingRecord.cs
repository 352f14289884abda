/*
 * Immutable pair of a label and the time a step took; ToString gives, for example, "[Load] had
 * duration: 00:00:01.5000000" for a 1.5 second duration.
 */
using System;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Represents a labelled duration.
    /// </summary>
    public class TimingRecord
    {
        private string _label = string.Empty;
        private TimeSpan _duration;

        public TimingRecord(string label, TimeSpan duration)
        {
            _label = label;
            _duration = duration;
        }

        public string Label
        {
            get { return _label; }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
        }

        public override string ToString()
        {
            return string.Format("[{0}] had duration: {1}", _label, _duration);
        }
    }
}
