/*
 * Response to an OCR request that carries the request id and status and, when built from the
 * request itself, its recognition type.
 */
using System;

namespace RalmeNex.Imaging
{
    [Serializable()]
    public class OCRResponse : Response
    {
		private RecognitionTypes _OCRType; 

        /// <summary>
        /// The recognition type keeps its default value here.
        /// </summary>
        public OCRResponse(string requestId)
            : this(requestId, false)
        {

        }

        public OCRResponse(string requestId, bool status)
            : base(requestId, status)
        {

        }

		public OCRResponse(OCRRequest request, bool status)
			: base(request.Id, status)
		{
			_OCRType = request.OCRType;
		}
		
		public RecognitionTypes OCRType
		{
			get
			{
				return _OCRType;
			}
		}
	}
}
