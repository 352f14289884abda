/*
 * Asks for recognition of a set of fields, held as a flag combination, with an optional lookup id.
 */
using System;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class CarLarRequest : Request
  {
    RecognitionFields _fieldsToRecognize = RecognitionFields.None;

    public CarLarRequest(RecognitionFields fieldsToRecognize)
      :
      this(fieldsToRecognize, null)
    {
    }

    public CarLarRequest(RecognitionFields fieldsToRecognize, string lookupID)
      : base(lookupID)
    {
      _fieldsToRecognize = fieldsToRecognize;
    }

    public RecognitionFields FieldsToRecognize
    {
      get { return _fieldsToRecognize; }
    }

    public bool IsFieldEnabled(RecognitionFields fieldsToTest)
    {
      // True only when every flag in fieldsToTest is set; testing two flags when only one was
      // requested gives false.
      return (_fieldsToRecognize & fieldsToTest) == fieldsToTest;
    }

    protected override void OnDebugOut()
    {
      _log.DebugFormat("{2} - {0}: fields to recognize: {1}"
        , this.GetType().Name, this._fieldsToRecognize, this.Id);
    }
  }
}
