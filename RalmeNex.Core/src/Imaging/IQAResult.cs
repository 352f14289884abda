/*
 * Holds the outcome of one image quality test: its name, an integer value and a text
 * interpretation, using the shared strings below.
 */
using System;
using RalmeNex.Configuration.Typed;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class IQAResult : IIqaResult
  {
    public static readonly string Defective = "Defect present";
    public static readonly string NotDefective = "Defect not present";
    /// <summary>
    /// Constructors called without an interpretation record the test as not defective.
    /// </summary>
    public static readonly string DefaultInterpretation = NotDefective;
    public static readonly string NotTested = "Not tested";

    private string _testName;
    private int _value;
    private string _interpretation;

    public IQAResult(string test, int value)
      : this(test, value, DefaultInterpretation)
    {
    }

    public IQAResult(string test, int value, string interpretation)
    {
      this._testName = test;
      this._value = value;
      this._interpretation = interpretation;
    }

    /// <summary>
    /// The setting's enum name, taken through ToString, becomes the test name, so string and enum
    /// constructors yield matching names.
    /// </summary>
    public IQAResult(ImageQualityTests.SettingName test, int value)
      : this(test.ToString(), value, IQAResult.DefaultInterpretation)
    {
    }

    public IQAResult(ImageQualityTests.SettingName test, int value, string interpretation)
      : this(test.ToString(), value, interpretation)
    {
    }

    public string TestName
    {
      get { return this._testName; }
    }

    public int Value
    {
      get { return this._value; }
    }

    public string Interpretation
    {
      get { return this._interpretation; }
    }
  }
}
