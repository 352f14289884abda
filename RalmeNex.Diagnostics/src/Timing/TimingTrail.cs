/*
 * Records named points in time against a Stopwatch and turns the gaps between consecutive marks
 * into durations. Start adds a "Start" mark at zero ticks, and SetMark adds the stopwatch's
 * elapsed ticks under a label. End stops the stopwatch and adds an "End" mark. Evaluate and Report
 * both take each step's duration as the difference from the previous mark. The mark list can be
 * saved to and restored from JSON, or deep-copied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using ServiceStack.Text;

namespace RalmeNex.Diagnostics.Timing
{
    public class TimingTrail : ICloneable
    {
        public class Mark : ICloneable
        {
            private string _label = string.Empty;
            /// <summary>
            /// Elapsed TimeSpan ticks (100 ns units) since Start, not raw Stopwatch timer ticks.
            /// </summary>
            private long _timeticks;

            public Mark(string label, long mark)
            {
                _label = label;
                _timeticks = mark;
            }

            public string Label
            {
                get { return _label; }
                set { _label = value; }
            }

            public long TimeTicks
            {
                get { return _timeticks; }
                set { _timeticks = value; }
            }

            object ICloneable.Clone()
            {
                return Clone();
            }

            public Mark Clone()
            {
                return new Mark(_label, _timeticks);
            }

            public override string ToString()
            {
                return string.Format("'{0}' marked at {1} (ticks).", _label, _timeticks);
            }
        }

        private LinkedList<Mark> _marks;
        private bool _started = false;
        private bool _ended = false;
        private Stopwatch _ticker = null;

        public TimingTrail()
        {
            _marks = new LinkedList<Mark>();
            _ticker = new Stopwatch();
        }

        public TimingTrail(bool autostart) : this()
        {
            this.Start();
        }

        public void Start()
        {
            // Only the first Start call has an effect; once any mark exists, the stopwatch is not
            // restarted.
            if(_marks.Count == 0)
            {
                _ticker.Start();
                specificMark("Start", 0);
                _started = true;
            }
        }

        public void SetMark(string label)
        {
            // Before Start the stopwatch has not run, so the mark gets zero ticks.
            specificMark(label, _ticker.Elapsed.Ticks);
        }

        public void End()
        {
            // Stopping first makes the End mark equal the final elapsed time; calling End again
            // adds another End mark with the same ticks.
            _ticker.Stop();
            _ended = true;
            this.SetMark("End");
        }

        public bool Started
        {
            get { return _started; }
        }

        public bool Ended
        {
            get { return _ended; }
        }

        public TimingRecords Evaluate()
        {
            // Requires at least one mark, since First and Last are dereferenced.
            TimeSpan overall = new TimeSpan(_marks.Last.Value.TimeTicks - _marks.First.Value.TimeTicks);

            TimingRecords records = new TimingRecords(overall);

            // Skips the Start mark and stops before the last mark, so each record is the interval
            // ending at its own mark and the final interval is left out. Example: marks Start 0, A
            // 100, B 250 and End 300 give an overall 300 ticks and records A=100 and B=150.
            for(LinkedListNode<Mark> current = _marks.First.Next;
                current != null && current.Next != null;
                current = current.Next)
            {
                records.Add(new TimingRecord(current.Value.Label,
                    new TimeSpan(current.Value.TimeTicks - current.Previous.Value.TimeTicks)));
            }

            return records;
        }

        public string Report()
        {
            return this.Report(0);
        }

        public TimeSpan Span
        {
            get
            {
                if(_marks.Count == 0)
                    return TimeSpan.Zero;
                else
                    return new TimeSpan(_marks.Last.Value.TimeTicks - _marks.First.Value.TimeTicks);
            }
        }

        public string Report(int numberOfTabs)
        {
            StringBuilder tabs = new StringBuilder();
            for(int i = 0; i < numberOfTabs; i++)
            {
                tabs.Append("\t");
            }

            StringBuilder report = new StringBuilder();

            TimeSpan overall = new TimeSpan(_marks.Last.Value.TimeTicks - _marks.First.Value.TimeTicks);
            // The count excludes the Start mark, and unlike Evaluate the loop below includes the
            // last mark. Marks Start 0, A 100, B 250 and End 300 report 3 marks: A 100, B 150 and
            // End 50 ticks.
            report.AppendLine(string.Format("{0}Overall Duration: [{1}] for [{2}] marks.", tabs.ToString(), overall, _marks.Count - 1));

            LinkedListNode<Mark> current = _marks.First.Next;
            while(current != null)
            {
                report.AppendLine(string.Format("{0}\t[{1}] took [{2}]", tabs.ToString(), current.Value.Label,
                    new TimeSpan(current.Value.TimeTicks - current.Previous.Value.TimeTicks)));

                current = current.Next;
            }

            return report.ToString();
        }

        public string ToJSON()
        {
            return JsonSerializer.SerializeToString<LinkedList<Mark>>(_marks);
        }

        /// <summary>
        /// Replaces the marks and flags the trail as both started and ended, but leaves the
        /// stopwatch as it was.
        /// </summary>
        public void FromJSON(string json)
        {
            _started = true;
            _ended = true;
            _marks = JsonSerializer.DeserializeFromString<LinkedList<Mark>>(json);
        }

        private void specificMark(string label, long mark)
        {
            _marks.AddLast(new Mark(label, mark));
        }


        object ICloneable.Clone()
        {
            return Clone();
        }

        public TimingTrail Clone()
        {
            // The clone gets a fresh, stopped Stopwatch and copies of each mark, so edits to its
            // marks do not touch this trail.
            TimingTrail clone = new TimingTrail();
            clone._started = _started;
            clone._ended = _ended;
            foreach(Mark m in _marks)
            {
                clone._marks.AddLast(m.Clone());
            }

            return clone;
        }
    }
}
