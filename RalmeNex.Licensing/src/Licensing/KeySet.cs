/*
 * Groups license keys in a dictionary. Each entry's key is the lower-cased context and node
 * identifiers joined as "context_node", and its value is the list of keys for that pair. Add
 * appends to an existing list or creates one, and keeps a separate running count that Count and
 * ToArray rely on. Queries walk every list: feature checks, lease counts taken from the newest key
 * carrying the feature, delegate searches, and a visitor that logs and skips keys whose callback
 * throws. GetMatchingKeys builds a locked set that shares the matching lists; on a locked set Add
 * throws and Clear does nothing.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace RalmeNex.Licensing
{
  public class KeySet : IEnumerable<Key>
  {
    /// <summary>
    /// Example: "CtxA" and "Node1" become "ctxa_node1" once defineKey has lower-cased both parts.
    /// </summary>
    private const string KeyFormat = "{0}_{1}";
    public KeySet()
    {
      _keys = new Dictionary<string, List<Key>>();
    }

    /// <summary>
    /// Determines if the specified <see cref="LicensedFeatures"/> is available for use by any key in this key set.
    /// </summary>
    /// <param name="feature">The <see cref="LicensedFeatures"/> to check.</param>
    public bool IsFeatureLicensed(LicensedFeatures feature)
    {
      // Stops at the first key that reports the feature; an empty set gives false.
      foreach (List<Key> features in _keys.Values)
      {
        foreach (Key key in features)
        {
          if (key.IsFeatureLicensed(feature)) return true;
        }
      }
      return false;
    }

    public void Add(Key key)
    {
      if (_locked) throw new InvalidOperationException(Resources.ERR_KEYSETLOCKED);
      string index = defineKey(key);
      List<Key> keyValue = null;
      // Identifiers that differ only in letter case fall into the same list.
      if (_keys.ContainsKey(index))
      {
        keyValue = _keys[index];
      }
      else
      {
        keyValue = new List<Key>();
        _keys.Add(index, keyValue);
      }
      keyValue.Add(key);
      _count++;
    }

    /// <summary>
    /// Called only by GetMatchingKeys. It inserts an existing list as it is and adds the list's
    /// whole length to the count. Dictionary.Add throws if the id is already present, for example
    /// when nodeids names the same node twice.
    /// </summary>
    private void add(string id, List<Key> context)
    {
      _keys.Add(id, context);
      _count += context.Count;
    }

        #region Public properties
        public int Count
    {
      get
      {
        return _count;
      }
    }
    /// <summary>
    /// Gives zero when no key carries the feature or the newest matching feature has expired; older
    /// unexpired keys are not consulted.
    /// </summary>
    public int GetNumLeases(LicensedFeatures name)
    {
      LicensedFeature f = getMostRecent(name);
      if (f != null && !f.IsExpired)  
      {
        return f.NumberOfLeases;
      }
      return 0;
    }

    private LicensedFeature getMostRecent(LicensedFeatures name)
    {
      Key mostRecent = null;
      LicensedFeature result = null;
      foreach (List<Key> ackeys in _keys.Values)
      {
        foreach (Key key in ackeys)
        {
                    // only apply to the most recent key where the featuretypename matches the feature type for the number of leases request
                    foreach (LicensedFeature feature in key.Features)
                    {
                        // Matches on the assembly-qualified name of the type that Translate
                        // returns. The strict ">" keeps the first key enumerated among equal
                        // creation dates, and the first matching feature within one key.
                        if (feature.FeatureTypeName.Equals(AvailableFeature.Translate(name).GetType().AssemblyQualifiedName)
                            && (mostRecent == null || key.CreationDate > mostRecent.CreationDate))
                        {
                            mostRecent = key;
                            result = feature;
                        }
                    }
            }
        }
      return result;
    }
        #endregion
        #region Public methods
        public KeySet GetMatchingKeys(string contextid, string[] nodeids)
    {
      KeySet result = new KeySet();

      // For each node id, only the first list whose group key equals the context/node pair is
      // taken. That list object is shared with the new set, not copied.
      foreach (string nodeid in nodeids)
      {
        string k = defineKey(contextid, nodeid);
        foreach (List<Key> acfeatures in _keys.Values)
        {
          if (acfeatures.Count > 0 && k.Equals(defineKey(acfeatures[0])))
          {
            result.add(defineKey(acfeatures[0]), acfeatures);
            break;
          }
        }
      }
      // Locked, so Add on the returned set throws instead of appending to lists it shares with
      // this set.
      result.Lock();
      return result;
    }

    public Key Find(KeySearchHandler match)
    {
      Key key = null;
      foreach (List<Key> keys in _keys.Values)
      {
        foreach(Key cKey in keys)
        {
          if (match(cKey.ContextIdentifier, cKey.NodeIdentifier))
          {
            key = cKey;
            break;
          }
        }
      }
      return key;
    }
    /// <summary>
    /// Collects every key whose context and node identifiers satisfy the delegate, in dictionary
    /// enumeration order.
    /// </summary>
    public Key[] FindAll(KeySearchHandler match)
    {
      List<Key> searchResult = new List<Key>();
      foreach (List<Key> keys in _keys.Values)
      {
        foreach (Key cKey in keys)
        {
          if (match(cKey.ContextIdentifier, cKey.NodeIdentifier))
          {
            searchResult.Add(cKey);
          }
        }
      }
      return searchResult.ToArray();
    }

    public Key Find(FeatureSearchHandler match)
    {
      Key key = null;
      foreach (List<Key> keys in _keys.Values)
      {
        foreach (Key cKey in keys)
        {
          foreach (LicensedFeature lf in cKey.Features)
          {
            if (match(cKey.ContextIdentifier, cKey.NodeIdentifier, lf.FeatureTypeName, lf.NumberOfLeases))
            {
              key = cKey;
              break;
            }
          }
        }
      }
      return key;
    }
    /// <summary>
    /// A key is added once for each of its features that matches, so it can appear several times in
    /// the result.
    /// </summary>
    public Key[] FindAll(FeatureSearchHandler match)
    {
      List<Key> searchResult = new List<Key>();
      foreach (List<Key> keys in _keys.Values)
      {
        foreach (Key cKey in keys)
        {
          foreach (LicensedFeature lf in cKey.Features)
          {
            if (match(cKey.ContextIdentifier, cKey.NodeIdentifier, lf.FeatureTypeName, lf.NumberOfLeases))
            {
              searchResult.Add(cKey);
            }
          }
        }
      }
      return searchResult.ToArray();
    }

    public void Visit(KeyVisitorHandler visitor)
    {
      foreach (List<Key> keys in _keys.Values)
      {
        foreach (Key cKey in keys)
        {
          // If the visitor throws, the error is logged and the walk goes on with the next key.
          try
          {
            visitor(cKey);
          }
          catch (Exception ex)
          {
            _log.Error(string.Format("Error visiting key: {0}", cKey.ToString()), ex);
          }
        }
      }
    }

    public bool Locked
    {
      get { return _locked; }
    }
    public void Lock()
    {
      _locked = true;
    }

    public void Clear()
    {
      // On a locked set this returns without effect rather than throwing as Add does.
      if (!_locked)
      {
        _count = 0;
        _keys.Clear();
      }
    }

    public Key[] ToArray()
    {
      // Sized from the running count that Add and add keep alongside the lists.
      Key[] result = new Key[Count];
      int i = 0;
      foreach (List<Key> keyValue in _keys.Values) 
      {
        foreach (Key key in keyValue)
        {
          result[i++] = key;
        }
      }
      return result;
    }
    #endregion

    #region Private Methods

    private string defineKey(string contextid, string nodeid)
    {
      // ToLower makes the grouping case-insensitive. A null identifier throws here.
      return string.Format(KeyFormat, contextid.ToLower(), nodeid.ToLower());
    }
    private string defineKey(Key key)
    {
      return string.Format(KeyFormat, key.ContextIdentifier.ToLower(), key.NodeIdentifier.ToLower());
    }
    #endregion

    #region IEnumerable<Key> Members

    /// <summary>
    /// Yields keys lazily, list by list. Changing the dictionary or a list during enumeration makes
    /// the enumerator throw.
    /// </summary>
    public IEnumerator<Key> GetEnumerator()
    {
      foreach (List<Key> context in _keys.Values)
      {
        foreach (Key k in context)
        {
          yield return k;
        }
      }
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region Private Members
    private Dictionary<string, List<Key>> _keys;
    bool _locked = false;
    int _count = 0;
    static ILog _log = LogManager.GetLogger(typeof(KeySet));
    #endregion
  }

}
