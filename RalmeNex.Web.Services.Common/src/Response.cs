/*
 * Base response message carrying a request id and a status, normally a ProcessStatus, through
 * which success and duration are read. The constructors default to code "0" with message "OK", and
 * SetException rewrites the status code and message from an exception.
 */
using System;
using ServiceStack.ServiceInterface.ServiceModel;

namespace RalmeNex.Web.Services.Common
{
    public class Response
        : IHasResponseStatus
    {
        #region Constructors and Destructors

        public Response()
          : this(String.Empty, "0", "OK")
        {
        }


        public Response(string requestId)
          : this(requestId, "0", "OK")
        {
        }


        /// <summary>
        /// Leaves the status message empty.
        /// </summary>
        public Response(string requestId, string errorCode)
          : this(requestId, errorCode, String.Empty)
        {
        }


        private string  _requestId = null;


        /// <summary>
        /// Leaves RequestId null.
        /// </summary>
        public Response( ProcessStatus status )
        {
            ResponseStatus = status;
        }


        public Response(string requestId, string errorCode, string errorMsg)
        {
            _requestId = requestId;
            ResponseStatus = new ProcessStatus(errorCode, errorMsg);
        }
        #endregion


        #region Properties

        public string RequestId
        {
            get {
                return _requestId;
            }

            set {
                _requestId = value;
            }
        }


        public ResponseStatus ResponseStatus { get; set; }


        public ProcessStatus ProcessStatus
        {
            get
            {
                // Returns null when ResponseStatus holds a plain ResponseStatus rather than a
                // ProcessStatus.
                return this.ResponseStatus as ProcessStatus;
            }
            set
            {
                this.ResponseStatus = value;
            }
        }
        #endregion


        #region Public Methods and Operators

        public void SetException(Exception exception)
        {
            this.SetException("-1", exception);
        }
        

        public void SetException(string errorCode, Exception exception)
        {
            // Setting the code through the ProcessStatus reference keeps its integer code in step;
            // the hidden base property would not.
            if (this.ProcessStatus != null)
                this.ProcessStatus.ErrorCode = errorCode;
            else
                this.ResponseStatus.ErrorCode = errorCode;
            this.ResponseStatus.Message = exception.Message;
        }


        public void SetElapsedTime(TimeSpan timespan)
        {
            // Needs ResponseStatus to be a ProcessStatus; the TimeSpan text looks like
            // "00:00:01.2500000".
            this.ProcessStatus.Duration = timespan.ToString();
        }


        public bool IsSuccessful
        {
            get
            {
                // A plain ResponseStatus, or none, counts as failure whatever its code.
                if ( this.ProcessStatus == null )
                {
                    return false;
                }
                else
                {
                    return this.ProcessStatus.IsSuccessful;
                }
            }
        }
        #endregion
    }
}
