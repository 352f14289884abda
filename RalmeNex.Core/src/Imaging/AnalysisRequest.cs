/*
 * Carries the front and rear image bytes for one analysis, together with a list of sub-requests to
 * run on them. The list starts empty and callers fill it through AnalysisRequests.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using log4net;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class AnalysisRequest : Request
  {
    byte[] _frontImg;
    byte[] _rearImg;
    List<IAnalysisRequest> _analysisRequests;

    public AnalysisRequest(byte[] frontImage, byte[] rearImage)
    {
      _frontImg = frontImage;
      _rearImg = rearImage;
      _analysisRequests = new List<IAnalysisRequest>();
    }
    
    protected override void OnDebugOut()
    {
      _log.DebugFormat("{1} - {0}: analysis requests: {2}"
        , this.GetType().Name, this.Id, this._analysisRequests.Count);
    }

    public List<IAnalysisRequest> AnalysisRequests
    {
      // Returns the live list, so anything added through it changes what the request carries.
      get { return _analysisRequests; }
    }
    
    public byte[] FrontImage
    {
      get { return _frontImg; }
    }

    public byte[] RearImage
    {
      get { return _rearImg; }
    }
  }
}
