using System;

namespace RalmeNex.Imaging
{
    /// <summary>
    /// Defines a request for Recognition that is submitted to an Recognition component for analysis.
    /// </summary>
    [Serializable]
    public class RecognitionRequest : Request
    {
        #region Constructor
        
        /// <summary>
        /// The identifier is stored as given; a null or empty value is accepted here and only shows
        /// up in the debug output.
        /// </summary>
        public RecognitionRequest(string imageId)
        {
            this.ImageIdentifier = imageId;
        }
        #endregion
        
        /// <summary>
        /// The URI for the image that we want OCR.
        /// This is used by the OCR result to allow a subscriber to correlate the OCR Analysis requests
        /// it submitted with the OCR Analysis results. This way, the mapping can be performed 
        /// without the preconditions that Analysis results will be handled in the order that Analysis Requests
        /// are submitted.
        /// </summary>
        public string ImageIdentifier { get; set; }
        
        /// <summary>
        /// Called by the base Request.DebugOut method to provide specific debugging outputs for 
        /// a request. 
        /// </summary>
        protected override void OnDebugOut()
        {
            // Id is the generated GUID, so the log line ties this request to its image even when
            // results come back out of order.
            _log.DebugFormat("{0} - {1}: {2}", this.Id, this.GetType().Name, this.ImageIdentifier);
        }
    }
}
