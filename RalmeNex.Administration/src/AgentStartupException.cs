/*
 * Exception type for agent startup failures, with the standard constructor set, including
 * serialization support.
 */
namespace RalmeNex.Administration
{
    using System;
    using System.Runtime.Serialization;
    
    [Serializable]
    public class AgentStartupException : Exception
    {
        public AgentStartupException() { }
        public AgentStartupException(string message) : base(message) { }
        public AgentStartupException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Lets the exception be rebuilt from serialized data, alongside the Serializable
        /// attribute.
        /// </summary>
        public AgentStartupException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
