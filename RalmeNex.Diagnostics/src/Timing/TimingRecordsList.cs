using System.Collections.Generic;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// A linked list of timing records, the parent of which is a TimingRecords.
    /// </summary>
    /// <remarks>
    /// Allows to recursion down through children and up to parents and back and forth.
    /// </remarks>
    public class TimingRecordsList : LinkedList<TimingRecords>
    {
        /// <summary>
        /// Lets CloseScope climb from a child back to its parent.
        /// </summary>
        private TimingRecords _parent = null;

        public TimingRecordsList(TimingRecords parent)
        {
            _parent = parent;
        }

        public TimingRecords Parent
        {
            get { return _parent; }
        }
    }
}
