/*
 * Requests form processing driven by the definition file whose path it carries, and logs that path
 * on debug output.
 */
using System;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class FormRequest : Request
  {
    string _formDefinitionFile = null;

    public FormRequest(string formDefinitionFile)
    {
      _formDefinitionFile = formDefinitionFile;
    }

    public string FormDefinitionFile
    {
      get { return _formDefinitionFile; }
    }

    protected override void OnDebugOut()
    {
      _log.DebugFormat("{2} - {0}: form def file: {1}", this.GetType().Name, this._formDefinitionFile, this.Id);
    }
  }
}
