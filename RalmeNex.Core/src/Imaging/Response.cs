/*
 * Base for analysis responses. It holds a request id, a pass or fail status with reason text, a
 * list of analysis results and a timing trail. The constructor starts the trail and seeds the
 * reason with OK or Failed. Callers then add marks with AddTimingMark and close the trail with
 * ProcessingComplete. DebugOut writes one debug log entry that sums up the results and timings.
 * The timing trail is not serialized, so it is null on a deserialized instance.
 */
using System;
using System.Collections.Generic;
using System.Text;

using RalmeNex.Diagnostics.Timing;

namespace RalmeNex.Imaging
{
	[Serializable()]
	public abstract class Response : IAnalysisResponse
	{
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Response));

		public static readonly string StatusFailed = "Failed";
		public static readonly string StatusOk = "OK";
		
		private bool _status = false;
		private string _requestId;
		private List<AnalysisResult> _results;
		/// <summary>
		/// The constructor appends one line, so the reason text always begins with OK or Failed
		/// followed by a newline.
		/// </summary>
		private StringBuilder _statusReason = new StringBuilder();
        [NonSerialized()]
		protected TimingTrail _timingTrail;
		
		public Response(string requestId)
			: this(requestId, false)
		{
		}

		public Response(string requestId, bool status)
		{
            _timingTrail = new TimingTrail(true);

			_requestId = requestId;
			_status = status;

			if (_status)
                _statusReason.AppendLine(StatusOk);
			else
                _statusReason.AppendLine(StatusFailed);

			_results = new List<AnalysisResult>();
		}
		
		public string RequestId
		{
			get
			{
				return _requestId;
			}
		}
		
		public bool Status
		{
			get
			{
				return _status;
			}
			set
			{
				_status = value;
			}
		}
		
		public StringBuilder StatusReason
		{
			get
			{
				return _statusReason;
			}
			set
			{
				_statusReason = value;
			}
		}
		
		public List<AnalysisResult> Results
		{
			get
			{
				return _results;
			}
        }

        public string Duration
        {
            get
            {
                // The null check covers a deserialized instance, whose non-serialized trail is
                // absent.
                return _timingTrail == null ? string.Empty : _timingTrail.ToJSON();
            }
            set
            {
                // Loads the trail from JSON text, the reverse of what the getter produces.
                _timingTrail.FromJSON(value);
            }
        }

        public string DurationReport
        {
            get
            {
                return _timingTrail == null ? string.Empty : _timingTrail.Report();
            }
        }

        public void ProcessingComplete()
        {
            _timingTrail.End();
        }

        public void DebugOut()
        {
            // The whole summary is built only when debug logging is on, which saves the string
            // work otherwise.
            if (_log.IsDebugEnabled)
            {
                StringBuilder stringBuilder = new StringBuilder();

                stringBuilder.AppendFormat("{0} - {1} ", _requestId, this.GetType().Name);
                stringBuilder.AppendFormat("[{0}]: ", _statusReason.ToString());
				if(_results != null)
				{
                	// firstPass leaves out the separator before the first result, giving text such
                	// as "a = [1] @0.9, b = [2] @0.8".
                	bool firstPass = true;
                	foreach(AnalysisResult result in _results)
                	{
                    	stringBuilder.AppendFormat("{3}{0} = [{1}] @{2}", result.Name, result.Value, result.Confidence, firstPass ? string.Empty : ", ");
                    	if (firstPass) firstPass = false;
                	}
				}
                stringBuilder.AppendLine();

                stringBuilder.AppendFormat("Duration: {0}", _timingTrail.Report());

                _log.Debug(stringBuilder.ToString());
            }
        }

        public void AddTimingMark(string label)
        {
            _timingTrail.SetMark(label);
        }

        protected log4net.ILog Log { get { return _log; } }
	}
}
