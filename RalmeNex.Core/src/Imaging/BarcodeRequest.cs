/*
 * Describes one barcode read: the symbology, the scan rectangle as left, top, right and bottom
 * edges, and an optional lookup id that is handed to the base request.
 */
using System;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class BarcodeRequest : Request
  {
    RecognitionTypes _barcodeType;

    /// <summary>
    /// Chains to the full constructor with a null lookup id.
    /// </summary>
    public BarcodeRequest(RecognitionTypes barcodeType, int left, int top, int right, int bottom)
      : this(barcodeType, left, top, right, bottom, null)
    {
    }

    private int _left = 0;
    private int _top = 0;
    private int _right = 0;
    private int _bottom = 0;

    /// <summary>
    /// The constructor arguments replace the zero initializers above, and the rectangle edges are
    /// stored exactly as given.
    /// </summary>
    public BarcodeRequest(RecognitionTypes barcodeType, int left, int top, int right, int bottom, string lookupID)
      : base(lookupID)
    {
      _barcodeType = barcodeType;
      _left = left;
      _top = top;
      _right = right;
      _bottom = bottom;
    }

    public RecognitionTypes BarcodeType
    {
      get { return _barcodeType; }
    }

    public int Left
    {
      get { return _left; }
    }

    public int Right
    {
      get { return this._right; }
    }

    public int Top
    {
      get { return this._top; }
    }

    public int Bottom
    {
      get { return this._bottom; }
    }

    protected override void OnDebugOut()
    {
      // Logs the id first, then the type name, symbology, lookup id and the rectangle as left,top
      // - right,bottom.
      _log.DebugFormat("{6} - {0}: Barcode type: {1}[Lookup id: {7}], scan rect: {2},{3} - {4},{5}"
        , this.GetType().Name, this._barcodeType.ToString(), _left, _top, _right, _bottom
        , this.Id, this.LookupID);
    }
  }
}
