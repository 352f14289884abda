/*
 * Holds the outcome and reason of an assembly check. Once Lock has been called, both setters throw
 * InvalidOperationException, so the values are frozen.
 */
using System;
using System.Xml.Serialization;
using log4net;

namespace RalmeNex.Licensing
{
  /// <summary>
  /// Verification resutls for the assembly passed into RalmeNex.Utilities.Licensing.LicensedAssemblyChecker::VerifyAssembly
  /// </summary>
  /// <remarks>This class is not serializable.</remarks>
  public class AssemblyVerificationResults
  {
    public AssemblyVerificationResults() { }
    public bool Result
    {
      get { return _result; }
      set
      {
        if (_locked) throw new InvalidOperationException();
        _result = value;
      }
    }
    public string Reason
    {
      get { return _reason; }
      set
      {
        if (_locked) throw new InvalidOperationException();
        _reason = value;
      }
    }
    public void Lock()
    {
      _locked = true;
    }
    /// <summary>
    /// A new instance reads as a failure with an empty reason until it is set.
    /// </summary>
    bool _result = false;
    string _reason = string.Empty;
    bool _locked = false;
  }
}
