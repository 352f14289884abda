/*
 * Holds a named list of timing records with an overall duration and a tree of child record sets.
 * ToString flattens that tree into one comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RalmeNex.Diagnostics.Timing
{
    public class TimingRecords : List<TimingRecord>
    {
        public TimingRecords () : this ( default(TimeSpan) ) { }
        private string _name = null;
        private TimingRecordsList _children = null;
        private TimingRecords _parent = null;
        public TimingRecords ( TimeSpan overall )
        {
            _children = new TimingRecordsList ( this );
            OverallDuration = overall;
        }

        /// <summary>
        /// Name can be set only while it is still null. Once a non-null value is stored, later
        /// assignments are ignored.
        /// </summary>
        public string Name { get { return _name; } set { if ( _name == null ) _name = value; } }
        public TimingRecordsList Children { get { return _children; } }
        public TimingRecords Parent { get { return _parent; } set { _parent = value; } }
        TimeSpan _overall;
        public TimeSpan OverallDuration { get { return _overall; } set { _overall = value; } }

        public override string ToString ()
        {
            StringBuilder sb = new StringBuilder ();

            int level = 0;
            appendOutput ( this, sb, level );

            return sb.ToString ();
        }

        void appendOutput ( TimingRecords records, StringBuilder buffer, int level )
        {
            // Post-increment prints this node at its own level and hands level+1 to its children.
            // Example: root prints [0], its child [1], a grandchild [2]. Siblings share a level
            // because each call keeps its own copy.
            buffer.AppendFormat ( "{0} [{2}] = {1}," , records.Name, records.OverallDuration, level++ );

            foreach ( TimingRecords child in records.Children )
            {
                appendOutput ( child, buffer, level );
            }
        }
    }
}
