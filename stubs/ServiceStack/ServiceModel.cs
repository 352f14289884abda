// Stand-in for ServiceStack v3 (written from this repository's callers): the response status types of
// ServiceStack.ServiceInterface.ServiceModel. The data member order fixes their protobuf field numbers
// and their JSON order.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ServiceStack.ServiceInterface.ServiceModel
{
    [DataContract]
    public class ResponseStatus
    {
        public ResponseStatus()
        {
        }

        public ResponseStatus(string errorCode)
        {
            ErrorCode = errorCode;
        }

        public ResponseStatus(string errorCode, string message)
            : this(errorCode)
        {
            Message = message;
        }

        [DataMember(Order = 1)]
        public string ErrorCode { get; set; }

        [DataMember(Order = 2)]
        public string Message { get; set; }

        [DataMember(Order = 3)]
        public string StackTrace { get; set; }

        [DataMember(Order = 4)]
        public List<ResponseError> Errors { get; set; }
    }

    [DataContract]
    public class ResponseError
    {
        [DataMember(Order = 1)]
        public string ErrorCode { get; set; }

        [DataMember(Order = 2)]
        public string Message { get; set; }
    }

    /// <summary>
    /// A response DTO with a status; the host fills it when the service throws.
    /// </summary>
    public interface IHasResponseStatus
    {
        ResponseStatus ResponseStatus { get; set; }
    }

    public class RequestLogEntry
    {
    }
}
