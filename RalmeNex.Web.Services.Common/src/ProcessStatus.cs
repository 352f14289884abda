/*
 * Response status that keeps ResponseStatus's string ErrorCode together with a parsed integer
 * code, so success can be tested numerically, with 0 meaning success. The constructors and the
 * ErrorCode and Code setters keep the two in step; a non-numeric code leaves the integer empty.
 */
using System;
using RalmeNex.Rpc;
using ServiceStack.ServiceInterface.ServiceModel;

namespace RalmeNex.Web.Services.Common
{
    public class ProcessStatus
        : ResponseStatus
    {
        private string _duration;

        /// <summary>
        /// Null whenever the error code text is not an integer.
        /// </summary>
        private int? _code = null;

        public ProcessStatus()
            : base("0", "OK")
        {
        }
        

        /// <summary>
        /// Assigning through the ErrorCode setter below parses "-2", so _code becomes -2 and
        /// IsSuccessful is false; the message reads "[source] - text".
        /// </summary>
        public ProcessStatus(Exception exp)
        {
            this.ErrorCode = "-2";
            this.Message = string.Format("[{0}] - {1}", exp.Source, exp.Message);
        }


        public ProcessStatus(int code)
            : base(code.ToString())
        {
            _code = code;
        }


        public ProcessStatus(int code, string message)
            : base(code.ToString(), message)
        {
            _code = code;
        }


        /// <summary>
        /// Chains to the three-string constructor, which parses the text back; setting _code again
        /// gives the same value.
        /// </summary>
        public ProcessStatus(int code, string message, string duration)
            : this(code.ToString(), message, duration)
        {
            _code = code;
        }


        public ProcessStatus(string errorCode)
            : base(errorCode)
        {
            if ( int.TryParse(errorCode, out var tmp) )
            {
                _code = tmp;
            }
        }


        public ProcessStatus(string errorCode, string message)
            : base(errorCode, message)
        {
            if (int.TryParse(errorCode, out var tmp))
            {
                _code = tmp;
            }
        }


        public ProcessStatus(string errorCode, string message, string duration)
            : base(errorCode, message)
        {
            convertCode(errorCode);
            _duration = duration;
        }


        /// <summary>
        /// Copies the call status's code and the message of its ResponseStatus base.
        /// </summary>
        public ProcessStatus(CallStatus callStatus)
            : this(callStatus.Code, ((ResponseStatus)callStatus).Message)
        {
        }


        // Converts a textual error code value into an integer code value.
        // This method handles both textual error codes & integer only errors codes.
        private void convertCode(string errorCode)
        {
            if ( int.TryParse(errorCode, out var tmp) )
            {
                _code = tmp;
            }
            else
            {
                _code = null;
            }
        }


        #region Properties

        public bool IsSuccessful
        {
            get
            {
                // Example: ErrorCode "00" parses to 0 and counts as success; a non-numeric code
                // falls back to comparing the text with "0".
                if ( _code != null )
                {
                    return _code.Value == 0;
                }
                else
                {
                    return (this.ErrorCode == "0");
                }
            }
        }


        /// <summary>
        /// Hides the base property, so the integer code is updated only when the value is set
        /// through a ProcessStatus reference; setting it through a ResponseStatus reference leaves
        /// _code unchanged.
        /// </summary>
        public new string ErrorCode
        {
            get
            {
                return base.ErrorCode;
            }
            set
            {
                base.ErrorCode = value;
                convertCode(value);
            }
        }


        public int Code
        {
            get
            {
                // A non-numeric code such as "E42" reads back as Int32.MaxValue.
                return _code.HasValue
                    ? _code.Value
                    : Int32.MaxValue;
            }
            set
            {
                _code = value;
                base.ErrorCode = _code.ToString();
            }
        }

        public string Duration
        {
            get {
                return _duration;
            }

            set {
                _duration = value;
            }
        }
        #endregion
    }
}
