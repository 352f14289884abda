/*
 * Response that adds a settable collection of MICR contour regions; the one-argument constructor
 * starts it with status false.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex.Imaging
{
    [Serializable()]
    public class RecognitionResponse : Response
    {
		public RecognitionResponse(string requestId) : base(requestId, false)
        {

        }

        public RecognitionResponse(string requestId, bool status)
            : base(requestId, status)
        {

        }
	
    	public IEnumerable<RegionOfInterest> MicrContours { get; set; }
    }
}
