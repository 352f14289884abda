/*
 * Carries the status and call context of an RPC reply and times the call through the context's
 * TimingTrail. Start gives a response a new context holding the request's ids, a new CallStatus
 * and a started trail. Mark records points along the way. An End overload stops the trail, writes
 * success or error into ProcessStatus and logs the timing report at debug level. ProcessStatus is
 * also exposed as ServiceStack's ResponseStatus.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using RalmeNex.Diagnostics.Timing;
using log4net;
using ProtoBuf;
using ServiceStack.ServiceInterface.ServiceModel;

namespace RalmeNex.Rpc
{
    [Serializable]
    [ProtoContract]
    public class Response : IHasResponseStatus, INotifyPropertyChanged
    {
        #region Member Variables

        [NonSerialized]
        private ILog _log;

        #endregion Member Variables

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged Implementation

        #region Factory Methods

        /// <summary>
        /// Copies only the request's Id and ConnectionId into a new context, so the response's
        /// timing trail is separate from the request's; with no request, a context with a new GUID
        /// is used.
        /// </summary>
        private static void start(Response response, Request request)
        {
            if (response == null)
                throw new ArgumentNullException("response");
            if (request == null)
            {
                response.CallingContext = new CallContext();
            }
            else
            {
                response.CallingContext = new CallContext(request.CallingContext.Id, request.CallingContext.ConnectionId);
            }
            response.ProcessStatus = new CallStatus();
            response.Begin();
        }

        public static T Start<T>(Request request, Func<CallContext, T> creator)
            where T : Response
        {
            if (creator == null)
                throw new ArgumentNullException("creator");
            // The creator sees the request's context, or null when request is null, but start then
            // replaces whatever CallingContext and ProcessStatus it set.
            T last = creator(request?.CallingContext);
            start(last, request);
            return last;
        }

        #endregion Factory Methods

        #region Constructors

        /// <summary>
        /// Gives status code 0 with message "OK" and a context whose Id is the empty string.
        /// </summary>
        public Response() 
            : this(string.Empty, 0, "OK") { }

        public Response(CallContext context) : this()
        {
            CallingContext = context;
        }

        public Response(CallContext context, CallStatus status) : this()
        {
            CallingContext = context;
            ProcessStatus = status;
        }

        /// <summary>
        /// Unlike Start, this shares the request's CallContext object, so marks and timing land on
        /// the request's trail too.
        /// </summary>
        public Response(Request request) : this()
        {
            if (request != null)
            {
                CallingContext = request.CallingContext;
            }
        }

        public Response(Request request, CallStatus status) : this(request)
        {
            ProcessStatus = status;
        }

        public Response(string requestId) : this(requestId, 0, "OK") { }

        public Response(string requestId, int errorCode) : this(requestId, errorCode, string.Empty) { }

        #endregion Constructors
        [ProtoMember(2)]
        public CallContext CallingContext { get; set; } = null;

        public Response(CallStatus status)
        {
            this.ProcessStatus = status;
        }

        public Response(string requestId, int errorCode, string errorMsg)
        {
            this.ProcessStatus = new CallStatus(errorCode, errorMsg);
            this.CallingContext = new CallContext();
            this.CallingContext.Id = requestId;
        }

        public Response(string requestId, CallStatus status)
        {
            this.CallingContext = new CallContext();
            this.CallingContext.Id = requestId;
            this.ProcessStatus = status;
        }

        #region Status and Timing

        /// <summary>
        /// Created on first use and named after the runtime type, so subclasses log under their own
        /// type; the field is not serialized and is rebuilt on demand.
        /// </summary>
        [IgnoreDataMember]
        public ILog Log
        {
            get
            {
                if (_log == null)
                {
                    _log = LogManager.GetLogger(this.GetType());
                }
                return _log;
            }
        }

        [ProtoMember(1)]
        public CallStatus ProcessStatus { get; set; }

        /// <summary>
        /// The TimingTrail getter creates a trail if the context has none, so this needs only a
        /// non-null CallingContext.
        /// </summary>
        public void Begin()
        {
            this.CallingContext.TimingTrail.Start();
        }

        public void Mark(string label)
        {
            this.CallingContext.TimingTrail.SetMark(label);
        }

        /// <summary>
        /// Zero when there is no context; otherwise the trail's Span.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                if (CallingContext == null || CallingContext.TimingTrail == null)
                    return TimeSpan.Zero;
                return CallingContext.TimingTrail.Span;
            }
        }

        public void End()
        {
            this.end(0, null, null);
        }

        public void End(int code, Exception e)
        {
            this.end(code, e?.Message, e?.StackTrace);
        }

        public void End(int code, string message)
        {
            this.end(code, message, null);
        }

        public void End(Exception e)
        {
            this.end(-1, e.Message, e.StackTrace);
        }

        /// <summary>
        /// Code 0 means success and resets the status to "OK" with no errors, discarding any
        /// message passed; any other code records the error. End(Exception) uses -1, and End(code,
        /// null exception) records a null message.
        /// </summary>
        private void end(int code, string msg = null, string stacktrace = null)
        {
            this.CallingContext.TimingTrail.End();

            if (code == 0)
            {
                this.ProcessStatus.Errors?.Clear();
                this.ProcessStatus.Code = 0;
                this.ProcessStatus.Message = "OK";
                this.ProcessStatus.StackTrace = null;
            }
            else
            {
                this.ProcessStatus.Code = code;
                this.ProcessStatus.Message = msg;
                this.ProcessStatus.StackTrace = stacktrace;
                // Sets the same three fields again and also appends an entry to Errors.
                this.AddError(code, msg, stacktrace);
            }

            ILog log = this.Log;
            if (log != null && log.IsDebugEnabled)
            {
                log.DebugFormat("{0} time: {1}", this.GetType().Name, this.CallingContext.TimingTrail.Report());
            }
        }

        /// <summary>
        /// Errors is created on first use; Code, Message and StackTrace always reflect the most
        /// recently added error, so adding codes 5 then 7 leaves Code 7 with two entries.
        /// </summary>
        public void AddError(int code, string message, string stackTrace = "")
        {
            ResponseError error = new ResponseError();
            error.ErrorCode = code.ToString();
            error.Message = message;
            if (ProcessStatus.Errors == null)
                this.ProcessStatus.Errors = new System.Collections.Generic.List<ResponseError>();
            this.ProcessStatus.Errors.Add(error);
            this.ProcessStatus.Code = code;
            this.ProcessStatus.Message = message;
            this.ProcessStatus.StackTrace = stackTrace;
        }

        /// <summary>
        /// A response without a status counts as failed.
        /// </summary>
        public bool IsSuccessful
        {
            get
            {
                if (this.ProcessStatus == null)
                {
                    return false;
                }
                else
                {
                    return this.ProcessStatus.IsSuccessful;
                }
            }
        }
        #endregion Status and Timing

        /// <summary>
        /// Ignored by data-contract serialization but written by protobuf as member 3; the setter
        /// wraps the assigned value in a new CallStatus rather than storing it directly.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(3)]
        public ResponseStatus ResponseStatus
        {            
            get { return this.ProcessStatus; }
            set { this.ProcessStatus = new CallStatus(value); }
        }       

        public string Report()
        {
            return CallingContext.TimingTrail.Report();
        }

        protected virtual void RaisePropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
