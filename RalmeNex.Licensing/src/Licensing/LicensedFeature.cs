/*
 * Describes one licensed capability: the assembly-qualified type name that identifies it, an
 * expiry moment, a lease count of at least one, a volatility type and a re-request flag. Every
 * constructor overload funnels into the string-based one. Enum values pass through
 * AvailableFeature.Translate, and AvailableFeature instances pass through their runtime type's
 * assembly-qualified name. The shorter overloads default to node-locked, one lease, Volatile and
 * no re-request. No member changes the fields after construction.
 */
using System;

namespace RalmeNex.Licensing
{
  [Serializable]
  public class LicensedFeature
  {
    public LicensedFeature(LicensedFeatures feature, DateTime expirationDate)
      : this(feature, expirationDate, true, 1) { }
    public LicensedFeature(LicensedFeatures feature, DateTime expirationDate, bool nodeLocked, int numLeases)
      : this(feature, expirationDate, nodeLocked, numLeases, FeatureType.Volatile) { }
    public LicensedFeature(LicensedFeatures feature, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type)
      : this(feature, expirationDate, nodeLocked, numLeases, type, false) { }
    public LicensedFeature(LicensedFeatures feature, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type, bool allowRerequest)
      : this(AvailableFeature.Translate(feature), expirationDate, nodeLocked, numLeases, type, allowRerequest) { }


    public LicensedFeature(AvailableFeature feature, DateTime expirationDate)
      : this(feature, expirationDate, true, 1) { }
    public LicensedFeature(AvailableFeature feature, DateTime expirationDate, bool nodeLocked, int numLeases)
      : this(feature, expirationDate, nodeLocked, numLeases, FeatureType.Volatile) { }
    public LicensedFeature(AvailableFeature feature, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type)
      : this(feature, expirationDate, nodeLocked, numLeases, type, false) { }
    public LicensedFeature(AvailableFeature feature, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type, bool allowRerequest)
      : this(feature.GetType().AssemblyQualifiedName, expirationDate, nodeLocked, numLeases, type, allowRerequest) { }

    public LicensedFeature(string featureTypeName, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type, bool allowRerequest)
    {
      // Rejects zero or negative counts, so instances built through these constructors hold at
      // least one lease.
      if (numLeases < 1) throw new ArgumentOutOfRangeException("numLeases");
      _featureTypeName = featureTypeName;
      _expirationDate = expirationDate;
      _nodeLocked = nodeLocked;
      _numberOfLeases = numLeases;
      _type = type;
      _allowReRequest = allowRerequest;
    }

    public bool IsExpired
    {
      get
      {
        // Strictly after the expiry moment, compared with local DateTime.Now; at the exact moment
        // it still reads as not expired.
        return DateTime.Now > _expirationDate;
      }
    }

    /// <summary>
    /// The true error flag makes any reference to this member a compile error.
    /// </summary>
    [Obsolete("Use FeatureTypeName instead.", true)]
    public LicensedFeatures Name
    {
      get
      {
        return LicensedFeatures.IDAServerPages;
      }
    }
    public DateTime ExpirationDate
    {
      get { return _expirationDate; }
    }
    public string FeatureTypeName
    {
      get { return _featureTypeName; }
    }
    public int NumberOfLeases
    {
      get { return _numberOfLeases; }
    }
    public FeatureType Type
    {
      get { return _type; }
    }
    public bool AllowReRequest
    {
      get { return _allowReRequest; }
    }
    public override string ToString()
    {
      // The placeholders are filled out of order. {1} appends "d" or "s" to give "expired" or
      // "expires", {4} is true only for Volatile, and {5} is the re-request flag.
      return string.Format("{0} \n\t\t expire{1} {2}; allow re-request = {5}, volatile = {4}, leases = {3}",
          _featureTypeName,
          IsExpired ? "d" : "s",
          _expirationDate.ToString(),
          _numberOfLeases.ToString(),
          (_type == FeatureType.Volatile).ToString(),
          _allowReRequest.ToString());
    }
    DateTime _expirationDate = DateTime.MinValue;
    string _featureTypeName = null;
    FeatureType _type = FeatureType.Volatile;
    int _numberOfLeases = 0;
    bool _nodeLocked = true;
    bool _allowReRequest = false;
  }
}
