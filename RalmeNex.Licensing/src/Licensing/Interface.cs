/*
 * Contracts of the licensing service. ILicensable answers whether a feature is licensed for a
 * context. IKeyManager covers acquiring, renewing and releasing licence locks, listing and
 * searching keys, counting leases, and syncing non-volatile counts.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex.Licensing
{
    #region ILicensable
    public interface ILicensable
    {
        FeatureResponse IsLicensed(string contextId, LicensedFeatures feature);
    }
    #endregion ILicensable

    #region IKeyManager
    public interface IKeyManager
    {
        AcquisitionResponse    AcquireLicenseLock(AcquisitionRequest request);

        ReleaseResponse    ReleaseLicenseLock(string acquisitionId);

        /// <summary>
        /// The release overloads free locks either by acquisition id or by a number of leases of a
        /// feature across the given nodes.
        /// </summary>
        ReleaseResponse    ReleaseLicenseLock(string contextId, string[] nodeIds, LicensedFeatures feature, int numToRelease);
        ReleaseResponse    ReleaseLicenseLock(string contextId, string[] nodeIds, LicensedFeatures feature, int numToRelease, int nulLeasesHeld);
        bool               RenewLicenseLocks(string acquisitionId);
        bool               RenewLicenseLock(string featureResponseId);
        LockRecord[]       Locks                                   { get; }

        /// <summary>
        /// Marked obsolete in favour of KeyDescriptors, so any caller using this property gets a
        /// compiler warning.
        /// </summary>
        [Obsolete("Use KeyDescriptors instead as they alleviate any SerializationException issues with remote licensing.")]
        Key[]              Keys                                    { get; }
        List<KeyDescriptor> KeyDescriptors                          { get; }
        /// <summary>
        /// Find returns a single Key and FindAll an array, each selected by a KeySearchHandler that
        /// receives context and node ids.
        /// </summary>
        Key                Find(KeySearchHandler match);
        Key[]              FindAll(KeySearchHandler match);
        void               ReloadKeys();
        void               Close();
        int                GetNumLeases(string contextId, string[] nodeIds, LicensedFeatures feature);
        int                GetNumLeases(string contextId, string[] nodeIds, string featureTypeName);
        bool               IsFeatureLicensed(string contextId, string[] nodeIds, string featureTypeName);
        /// <summary>
        /// This overload also yields an expiration date through its out parameter.
        /// </summary>
        bool               IsFeatureLicensed(string contextId, string[] nodeIds, string featureTypeName, out DateTime expirationDate);
        AuditResult        SyncNonVolatileCount(string contextId, string[] nodeIds, LicensedFeatures feature, int numLeasesHeld);

    }
    #endregion IKeyManager

}
