using System;
using System.Runtime.Serialization;

namespace RalmeNex.DataAccess
{
    /// <summary>
    /// An exception to throw when a CheckStoreMetadata fails the initialization step.
    /// </summary>
    public class StoreInitializationException : Exception
    {
        /// <summary>
        /// Constructor used when no message is included.
        /// </summary>
        public StoreInitializationException() :
            base(Resources.ERR_STORE_INITIALIZATION_NOINFO)
        {
            // Intentionally left blank.
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">A string message describing the problem.</param>
        public StoreInitializationException(string message) : 
            base(message)
        {
            // Intentionally left blank.
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">A string message describing the problem.</param>
        /// <param name="innerException">The original exception that triggered this one.</param>
        public StoreInitializationException(string message, Exception innerException) : 
            base(message, innerException)
        {
            // Intentionally left blank.
        }

        /// <summary>
        /// In support of serialization.
        /// </summary>
        /// <param name="info">Standard serialization parameter.</param>
        /// <param name="context">Standard serialization parameter.</param>
        protected StoreInitializationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Intentionally left blank.
        }
    }
}
