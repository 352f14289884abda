// STAND-IN for RalmeNex.Licensing.KeyManager, the licence server (it loads the signed key
// assemblies and grants, renews and counts feature leases), which is not in this repository.
// It is compiled into RalmeNex.Licensing and ALWAYS REFUSES: it loads no keys, grants no lease
// and licenses no feature. Only the static helpers that the licensing code calls are real: the
// tamper check, the manager-URL setting and the node-id matching.
using System;
using System.Collections.Generic;
using System.Configuration;

namespace RalmeNex.Licensing
{
	public class KeyManager : MarshalByRefObject, IKeyManager
	{
		/// <summary>App setting that holds the remoting URL of the licence server; empty means in-process.</summary>
		public const string KeyManagerUrlSetting = "jaguar.licensing.keymanagerurl";

		private const string Refused = "Not licensed: no license keys are loaded.";

		public static string GetLicenseManagerUrl()
		{
			return ConfigurationManager.AppSettings[KeyManagerUrlSetting];
		}

		/// <summary>
		/// The licensing assembly counts as tampered unless it carries a strong-name public key. (The
		/// signature itself is verified by the runtime's strong-name service, which Mono lacks.)
		/// </summary>
		public static bool Tampered
		{
			get
			{
				byte[] publicKey = typeof(KeyManager).Assembly.GetName().GetPublicKey();
				return publicKey == null || publicKey.Length == 0;
			}
		}

		/// <summary>True if one of the node ids is the given one, ignoring case.</summary>
		public static bool ContainsNodeId(string nodeId, string[] nodeIds)
		{
			foreach (string candidate in nodeIds)
			{
				if (candidate.Equals(nodeId, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// True if one of the node ids ends with the given one less its wildcards, ignoring case, as a
		/// key's node id matches: "*01" matches "host01".
		/// </summary>
		public static bool ContainsPartialNodeId(string nodeId, string[] nodeIds)
		{
			string match = nodeId.Replace("*", string.Empty);
			foreach (string candidate in nodeIds)
			{
				if (candidate.EndsWith(match, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		public AcquisitionResponse AcquireLicenseLock(AcquisitionRequest request)
		{
			AcquisitionResponse response = new AcquisitionResponse(request, 0);
			foreach (FeatureRequest feature in request.FeatureRequests)
			{
				response.AddResponse(feature, Refused, FeatureType.Volatile);
			}
			return response;
		}

		public ReleaseResponse ReleaseLicenseLock(string acquisitionId)
		{
			return new ReleaseResponse();
		}

		public ReleaseResponse ReleaseLicenseLock(string contextId, string[] nodeIds, LicensedFeatures feature, int numToRelease)
		{
			return new ReleaseResponse();
		}

		public ReleaseResponse ReleaseLicenseLock(string contextId, string[] nodeIds, LicensedFeatures feature, int numToRelease, int nulLeasesHeld)
		{
			return new ReleaseResponse();
		}

		public bool RenewLicenseLocks(string acquisitionId)
		{
			return false;
		}

		public bool RenewLicenseLock(string featureResponseId)
		{
			return false;
		}

		public LockRecord[] Locks
		{
			get { return new LockRecord[0]; }
		}

		[Obsolete("Use KeyDescriptors instead as they alleviate any SerializationException issues with remote licensing.")]
		public Key[] Keys
		{
			get { return new Key[0]; }
		}

		public List<KeyDescriptor> KeyDescriptors
		{
			get { return new List<KeyDescriptor>(); }
		}

		public Key Find(KeySearchHandler match)
		{
			return null;
		}

		public Key[] FindAll(KeySearchHandler match)
		{
			return new Key[0];
		}

		public void ReloadKeys()
		{
		}

		public void Close()
		{
		}

		public int GetNumLeases(string contextId, string[] nodeIds, LicensedFeatures feature)
		{
			return 0;
		}

		public int GetNumLeases(string contextId, string[] nodeIds, string featureTypeName)
		{
			return 0;
		}

		public bool IsFeatureLicensed(string contextId, string[] nodeIds, string featureTypeName)
		{
			return false;
		}

		public bool IsFeatureLicensed(string contextId, string[] nodeIds, string featureTypeName, out DateTime expirationDate)
		{
			expirationDate = DateTime.MinValue;
			return false;
		}

		public AuditResult SyncNonVolatileCount(string contextId, string[] nodeIds, LicensedFeatures feature, int numLeasesHeld)
		{
			return new AuditResult();
		}
	}
}
