using System;

namespace RalmeNex
{
    /// <summary>
    /// This class contains documentation that is associated with the namespace it resides in
    /// </summary>
    internal class NamespaceDoc
    {

        /// <summary>
        /// Shhh. Even we don't call this
        /// </summary>
        public NamespaceDoc()
        {
            // This class is here just to store namespace documentation 
            // and so the namespace appears in Object Browser.
        }
    }


   
}
