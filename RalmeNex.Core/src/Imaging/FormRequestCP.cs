/*
 * Adds nothing to FormRequest; only its type sets it apart.
 */
using System;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class FormRequestCP : FormRequest 
  {
    public FormRequestCP(string formDefinitionFile) : base(formDefinitionFile)
    {        
    }
  }
}
