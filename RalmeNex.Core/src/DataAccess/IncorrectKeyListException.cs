using System;
using System.Runtime.Serialization;

namespace RalmeNex.DataAccess
{
    /// <summary>
    /// Exception that is thrown when an incorrect number of keys are passed in a DAL method.
    /// </summary>
    [Serializable]
    public class IncorrectKeyListException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="expectedNumberOfKeys">The number of keys expected.</param>
        /// <param name="receivedNumberOfKeys">The number of keys that were received.</param>
        public IncorrectKeyListException(int expectedNumberOfKeys, int receivedNumberOfKeys) :
            base(String.Format(Resources.ERR_INCORRECT_KEYLIST, expectedNumberOfKeys, receivedNumberOfKeys))
        {
            // Intentionally left blank.
        }

        /// <summary>
        /// In support of serialization.
        /// </summary>
        /// <param name="info">Standard serialization parameter.</param>
        /// <param name="context">Standard serialization parameter.</param>
        protected IncorrectKeyListException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Intentionally left blank.
        }
    } 
}
