/*
 * Serializable exception holding just a message and an optional inner exception. The
 * deserialization constructor and GetObjectData add no fields and defer entirely to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Security {
    [Serializable()]
    public class UnknownUserException : Exception, System.Runtime.Serialization.ISerializable {
        public UnknownUserException(string message) : base(message) { }
        public UnknownUserException(string message, Exception inner) : base(message, inner) { }
        protected UnknownUserException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) {

        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
    }
}
