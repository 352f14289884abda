/*
 * Shared delegate signatures and enums of the licensing library: callbacks for visiting keys,
 * predicates matching keys or features by context and node, an event handler for lock persistence,
 * and enumerations of feature identifiers, response states, license types and feature types.
 */
using System;

using RalmeNex.Licensing;

namespace RalmeNex.Licensing
{

    public delegate void KeyVisitorHandler          (Key key);
    public delegate bool KeySearchHandler           (string contextId, string nodeId);
    public delegate bool FeatureSearchHandler       (string contextId, string nodeId, string featureName, int licensedCount);
    public delegate void LocksPersistenceRequiredHandler(EventArgs e);

    #region LicensedFeatures
    public enum LicensedFeatures
    {
        IDAServerPages,
        IDAWebService,
        IDAClient,
        MitekXmlParser
    }
    #endregion

    #region FeatureResponseState
    public enum FeatureResponseState
    {
        None,
        Affirmed,
        Denied
    }
    #endregion

    #region LicenseType
    public enum LicenseType
    {
        Node,
        Floating
    }
    #endregion

    #region FeatureType
    public enum FeatureType
    {
        /// <summary>
        /// KeyGenerator passes true as the volatility flag to AddFeature only for Volatile.
        /// </summary>
        Volatile,
        Nonvolatile
    }
    #endregion

}
