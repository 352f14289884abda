using System;
using System.Collections.Generic;
using System.Text;

namespace RalmeNex
{
    /// <summary>
    /// ProgressEventArgs provides progress information sent in an event or delegate prototype.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the ProgressEventArgs class with no initial values.
        /// </summary>
        public ProgressEventArgs()
        {
            // Starts with an empty list, so instances built this way never have a null
            // AffectedLocations.
            this.AffectedLocations = new List<int>();
        }

        /// <summary>
        /// Initializes a new instance of the ProgressEventArgs class with the specified progress as a percentage (0 to 100).
        /// </summary>
        /// <param name="progress">The current progress as a percentage (0 to 100).</param>
        public ProgressEventArgs(int progress)
            : this()
        {
            // Chains to the parameterless constructor, so the location list starts empty rather
            // than null.
            this.Progress = progress;
        }

        /// <summary>
        /// Initializes a new instance of the ProgressEventArgs class with the specified progress as a percentage (0 to 100) and a list of affected locations (or null for none).
        /// </summary>
        /// <param name="progress">The current progress as a percentage (0 to 100).</param>
        /// <param name="affectedLocations">The list of affected locations (or null for none).</param>
        public ProgressEventArgs(int progress, List<int> affectedLocations)
        {
            this.Progress = progress;
            // Stores the caller's list reference as given, which may be null. Later changes made
            // to that list through the caller show up here.
            this.AffectedLocations = affectedLocations;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get or set the current progress as a percentage (0 to 100).
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Get or set a list of affected locations (or null for none).
        /// </summary>
        public List<int> AffectedLocations { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Returns a string representation of the current object.
        /// </summary>
        /// <returns>A string representation of the current object.</returns>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            result.AppendFormat("Progress: {0}", Progress);
            // With a null or empty list the text is only the progress part, e.g. "Progress: 40".
            if (AffectedLocations != null && AffectedLocations.Count > 0)
            {
                result.Append(" @ locations (");
                // Puts separators only between entries, e.g. Progress 40 with locations {3, 7}
                // gives "Progress: 40 @ locations (3, 7)".
                bool first = true;
                foreach (var i in AffectedLocations)
                {
                    if (!first)
                        result.Append(", ");
                    result.Append(i);
                    first = false;
                }
                result.Append(")");
            }

            return result.ToString();
        }
        #endregion
    } // class ProgressEventArgs
} // namespace RalmeNex
