using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace RalmeNex
{
    /// <summary>
    /// Sort key as "Name:Direction". ToString and Parse round-trip, so the name must not contain
    /// ':' or ','.
    /// </summary>
    public class SortAttribute
    {
        private string _sortAttributeName;
        private SortDirection _sortDirection;
        private static ILog _log = LogManager.GetLogger(typeof(SortAttribute));
        /// <summary>
        /// Allows dotted parts, each either a bracketed identifier or word characters, e.g. "[Order
        /// Date].x" or "t.Name". Spaces, quotes and operators fail the match.
        /// </summary>
        private static readonly Regex _safeSortAttributeName = new Regex(@"^(\[[^\]]+\]|\w+)(\.(\[[^\]]+\]|\w+))*$");

        public SortAttribute(string SortAttributeName, SortDirection SortDirection)
        {
            this.SortAttributeName = SortAttributeName;
            this.SortDirection = SortDirection;
        }

        #region Public Properties
        public string SortAttributeName
        {
            get { return _sortAttributeName; }
            set { _sortAttributeName = value; }
        }

        public SortDirection SortDirection
        {
            get { return _sortDirection; }
            set { _sortDirection = value; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns a string representation of the sort attribute suitable for passing
        /// around the system in a parseable form
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output like "Name:Ascending"; the enum name is what Parse feeds back to Enum.Parse.
            return string.Format("{0}:{1}", _sortAttributeName, _sortDirection.ToString());
        }

        /// <summary>
        /// parses the input string which should be of the format returned by (override) ToString
        /// </summary>
        /// <param name="sortAttribute"></param>
        /// <returns></returns>
        public static SortAttribute Parse(string sortAttribute)
        {
            if (Utilities.IsNullOrEmpty(sortAttribute))
            {
                throw new System.ArgumentNullException("sortAttribute");
            }

            // RemoveEmptyEntries makes "Name:" yield one part (Ascending) and ":" or "::" yield
            // none, which returns null.
            string[] atts = sortAttribute.Split(new char[] {':'}, System.StringSplitOptions.RemoveEmptyEntries);
            if (atts.Length == 2)
            {
                // Enum.Parse throws on an unknown direction name; a third part ("a:b:c") falls
                // through to null.
                return new SortAttribute(atts[0], (SortDirection)System.Enum.Parse(typeof(SortDirection), atts[1]));
            }
            else if (atts.Length == 1)
            {
                /* assume default sort direction in this case */
                return new SortAttribute(atts[0], SortDirection.Ascending);
            }
            else
            {
                // Callers must handle null here; ParseList adds it to the result as is.
                return null;
            }
        }

        /// <summary>
        /// parses the input string which should be a list of the format returned by (override) ToString
        /// </summary>
        /// <param name="sortAttributes"></param>
        /// <returns></returns>
        public static List<SortAttribute> ParseList(string sortAttributes)
        {
            // Whitespace-only input throws here, while Parse accepts a whitespace-only item such
            // as " " as a name.
            if (string.IsNullOrWhiteSpace(sortAttributes))
            {
                throw new System.ArgumentNullException("sortAttributes");
            }

            List<SortAttribute> atts = new List<SortAttribute>();
            // Empty items from ",," are dropped, so "a,,b" gives two attributes.
            string[] attArray = sortAttributes.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string att in attArray)
            {
                // Items are not trimmed, so "a, b" yields the name " b", which the SQL builder
                // later rejects.
                atts.Add(SortAttribute.Parse(att));
            }
            return atts;
        }

        /// <summary>
        /// Returns an order by sql clause using the provided sort attributes 
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public static string SortAttributesToSqlOrderBy(IEnumerable<SortAttribute> attributes)
        {
            StringBuilder builder = new StringBuilder();
            // A null element or null name throws here; rejected names are logged and skipped
            // rather than throwing.
            foreach (SortAttribute attribute in attributes)
            {
                // keep code injection out of order by clauses in sql
                if (attribute.SortAttributeName.Contains(";") || 
                    attribute.SortAttributeName.Contains("--") ||
                    attribute.SortAttributeName.Contains("/*") ||
                    attribute.SortAttributeName.Contains("*/") ||
                    !_safeSortAttributeName.IsMatch(attribute.SortAttributeName))
                {
                    // Skipping can leave an empty string when every name is rejected; callers must
                    // not emit "ORDER BY" with nothing after it.
                    _log.WarnFormat("Illegal value in SortAttributeName: {0}", attribute.SortAttributeName);
                }
                else
                {
                    // The first item gets no separator, e.g. "a asc, b desc". The returned text
                    // has no ORDER BY keyword.
                    builder.AppendFormat("{0}{1} {2}",
                        (builder.Length > 0 ? ", " : string.Empty),
                        attribute.SortAttributeName,
                        attribute.SortDirection == SortDirection.Ascending ? "asc" : "desc");
                }
            }
            return builder.ToString();
        }
        #endregion
    }
}
