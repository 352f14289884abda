/*
 * Exception for messaging errors. Its third constructor lets the runtime rebuild an instance from
 * serialized data, such as when it crosses a remoting boundary.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message) : base(message) { }
        public MessagingException(string message, Exception innerException) : base(message, innerException) { }
        protected MessagingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
