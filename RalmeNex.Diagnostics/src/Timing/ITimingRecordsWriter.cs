namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Represents an interface for classes that can write timing records to locations.
    /// </summary>
    public interface ITimingRecordsWriter
    {
        /// <summary>
        /// Writes timing records to a datastore.
        /// </summary>
        /// <param name="context">A textual context ... could thread, function, whatever.</param>
        /// <param name="records">The list of timing records to record.</param>
        void StoreTimingRecords(string context, TimingRecords records);

        /// <summary>
        /// Releases whatever the writer holds open; writers with nothing to release leave it empty.
        /// </summary>
        void Close();
    }
}
