/*
 * Describes one OCR pass: the OCR type, the kind of data expected, an optional lookup id, and the
 * regions to read. The regions are added one at a time after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalmeNex.Imaging
{
  [System.Serializable]
  public class OCRRequest : Request
  {
    RecognitionTypes _OCRType;
    List<RegionOfInterest> _regions = new List<RegionOfInterest>();
    TypeOfData _typeOfData;

    public OCRRequest(RecognitionTypes OCRType, TypeOfData typeOfData, string lookupID)
      : this(OCRType, typeOfData)
    {
      // LookupID is set only after the chained constructor has validated the OCR type.
      this.LookupID = lookupID;
    }

    public OCRRequest(RecognitionTypes OCRType, TypeOfData typeOfData)
    {
      // Only these four OCR types are accepted; any other recognition type, such as a barcode
      // type, throws.
      if (OCRType == RecognitionTypes.OCRA || OCRType == RecognitionTypes.OCRB || OCRType == RecognitionTypes.OCR_ENG || OCRType == RecognitionTypes.OCR_MICR)
      {
        _OCRType = OCRType;
      }
      else
        throw new ArgumentOutOfRangeException("ORCType");

      _typeOfData = typeOfData;
    }

    public RecognitionTypes OCRType
    {
      get { return this._OCRType; }
    }

    public TypeOfData DataType
    {
      get { return this._typeOfData; }
    }

    public void AddRegion(RegionOfInterest region)
    {
      _regions.Add(region);
    }

    public IReadOnlyList<RegionOfInterest> Regions
    {
      // A read-only view over the live list, so regions added later still show through it.
      get { return _regions.AsReadOnly(); }
    }

    public bool IsSameRegion
    {
      get
      {
        // Zero or one region counts as the same region; otherwise every region must pass the !=
        // test against the first.
        if (_regions.Count > 1)
        {
          RegionOfInterest val = _regions[0];
          foreach (RegionOfInterest region in _regions)
          {
            if (val != region)
            {
              return false;
            }
          }
        }
        return true;
      }
    }

    protected override void OnDebugOut()
    {
      StringBuilder strb = new StringBuilder();
      foreach (RegionOfInterest region in _regions)
      {
        strb.AppendLine(region.ToString());
      }
      // Each region appears on its own line after a line break.
      _log.DebugFormat("{0} - {1}: OCR type: {2}[Lookup id: {6}] with {3} RegionOfInterest {4}, {5}"
        , this.Id, this.GetType().Name, this._OCRType.ToString(), _regions.Count, Environment.NewLine, strb.ToString(), this.LookupID);
    }
  }
}
