using System;

namespace RalmeNex.Injection
{
    /// <summary>
    /// Data for an assembly to find within proccessing
    /// </summary>
    [Serializable]
    public class AssemblyData
    {
        /// <summary>
        /// The private source iniitalization value
        /// </summary>
        private string _source = null;
        /// <summary>
        /// Private name initialization value
        /// </summary>
        private string _name = null;

        /// <summary>
        /// .ctor: Initializes the <see cref="AssemblyData"/> class.
        /// </summary>
        /// <param name="source">The source file name.
        /// </param>
        /// <param name="name">The name of the assembly.
        /// </param>
        public AssemblyData(string source, string name)
        {
            // Neither argument is checked, so null or empty values are stored as given and
            // returned unchanged by Name and Source.
            this._name = name;
            // These two fields are the whole serialized state, and nothing changes them after
            // construction.
            this._source = source;
        }

        /// <summary>
        /// The source file path
        /// </summary>
        public string Source { get { return _source; } }

        /// <summary>
        /// The name of the assembly
        /// </summary>
        public string Name { get { return _name; } }
    }
}
