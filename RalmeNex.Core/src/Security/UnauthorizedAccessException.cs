/*
 * Serializable exception that carries only a message and an optional inner exception. Its
 * protected constructor and GetObjectData pass straight through to Exception, so it can be
 * serialized and restored.
 */
using System;
using System.Runtime.Serialization;

namespace RalmeNex.Security {
    [Serializable()]
    public class UnauthorizedAccessException : Exception, System.Runtime.Serialization.ISerializable {
        public UnauthorizedAccessException(string message) : base(message) { }
        public UnauthorizedAccessException(string message, Exception inner) : base(message, inner) { }

        
        protected UnauthorizedAccessException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) {

        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
    }
}
