using System;
using System.Text;
using System.Reflection;
using System.Collections.Generic;


namespace RalmeNex.Licensing
{
	/// <summary>
	/// Abstract base for a licence key; subclasses supply the identity through the protected
	/// constructor and then register features with the AddFeature overloads. A context or node ID
	/// of "*" matches any value, but a key may not use "*" for both.
	/// </summary>
	[Serializable] public abstract class Key
	{
		/// <summary>Validates the context and node IDs to make sure that the are valid for the first key in the chain (which is opened without the parent key to verify WHICH parent key to open).  If either the context ID and/or the node ID are not valid, an ArguementException is thrown with a user-friendly message.</summary>
		/// <param name="contextId">Context ID of key to validate</param>
		/// <param name="nodeId">Node ID of key to validate</param>
		/// <exception>Throws ArgumentException if either the contextId and/or nodeId parameters are not valid</exception>
		public static void ValidateForOpenKey(string contextId, string nodeId)
		{
			// Only the exact pair "*" and "*" is rejected; a partly wildcarded ID such as "*abc"
			// for either part passes.
			if (contextId == "*" && nodeId == "*") throw new ArgumentException(Resources.ERR_FULLYWILDCARD);
		}
		protected Key(Guid id, string contextIdentifier, string nodeIdentifier, DateTime creationDate)			
		{
			// The tamper check runs before any field is set, so no key object can be built once
			// the licensing assembly is flagged as tampered.
			if (KeyManager.Tampered) throw new InvalidOperationException(string.Format(Resources.VERIFY_LICENSINGASSEMBLYTAMPERED, this.GetType().Assembly.Location));
			this._id = id;
			this._contextIdentifier = contextIdentifier;
			this._nodeIdentifier = nodeIdentifier;
			// The wildcard rule is checked before the match strings are derived, so a fully
			// wildcarded key fails here and is never built.
			Key.ValidateForOpenKey(this._contextIdentifier, this._nodeIdentifier);	// validate context and node ID
			// The match strings drop every "*", so "*corp" becomes "corp". A bare "*" becomes the
			// empty string, which every string ends with in ContainsPartialNodeId.
			this._contextIdentifierMatch = this._contextIdentifier.Replace("*", string.Empty);
			this._nodeIdentifierMatch = this._nodeIdentifier.Replace("*", string.Empty);
			this._creationDate = creationDate;
		}
		/// <param name="name">feature being added</param>
		/// <param name="expirationDate">the date the feature expiration</param>
		protected void AddFeature(LicensedFeatures name, DateTime expirationDate)
		{
			LicensedFeature feature = new LicensedFeature(name, expirationDate);
			this.addFeature(feature);
		}
		/// <param name="name">feature being added</param>
		/// <param name="expirationDate">the date the feature expiration</param>
		/// <param name="nodeLocked">whether the feature is nodelocked</param>
		/// <param name="numLeases">The name leases allowed for this feature (only used with Volatile features)</param>
		protected void AddFeature(LicensedFeatures name, DateTime expirationDate, bool nodeLocked, int numLeases)
		{	// backwards-compatible to be Volatile flavor
			// This overload has no type parameter, so the feature is always created as
			// FeatureType.Volatile.
			LicensedFeature feature = new LicensedFeature(name, expirationDate, nodeLocked, numLeases, FeatureType.Volatile);
			this.addFeature(feature);
		}
		/// <param name="name">feature being added</param>
		/// <param name="type">Feature type (only used in controlling the behavior of open-ended leases)</param>
		/// <param name="expirationDate">the date the feature expiration</param>
		/// <param name="nodeLocked">whether the feature is nodelocked</param>
		/// <param name="numLeases">The name leases allowed for this feature (only used with Volatile features)</param>
		protected void AddFeature(LicensedFeatures name, FeatureType type, DateTime expirationDate, bool nodeLocked, int numLeases)
		{	
			LicensedFeature feature = new LicensedFeature(name, expirationDate, nodeLocked, numLeases, type);
			this.addFeature(feature);
		}
		/// <param name="name">feature being added</param>
		/// <param name="type">Feature type (only used in controlling the behavior of open-ended leases)</param>
		/// <param name="expirationDate">the date the feature expiration</param>
		/// <param name="nodeLocked">whether the feature is nodelocked</param>
		/// <param name="numLeases">The name leases allowed for this feature (only used with Volatile features)</param>
		/// <param name="allowRerequest">whether to allow this feature to be re-requested if it had already been requested</param>
		protected void AddFeature(LicensedFeatures name, FeatureType type, DateTime expirationDate, bool nodeLocked, int numLeases, bool allowRerequest)
		{	
			LicensedFeature feature = new LicensedFeature(name, expirationDate, nodeLocked, numLeases, type, allowRerequest);
			this.addFeature(feature);
		}
		/// <param name="featureType">The type of feature to create</param>
		/// <param name="type">Feature type (only used in controlling the behavior of open-ended leases)</param>
		/// <param name="expirationDate">the date the feature expiration</param>
		/// <param name="nodeLocked">whether the feature is nodelocked</param>
		/// <param name="numLeases">The name leases allowed for this feature (only used with Volatile features)</param>
		/// <param name="allowRerequest">whether to allow this feature to be re-requested if it had already been requested</param>
		protected void AddFeature(Type featureType, FeatureType type, DateTime expirationDate, bool nodeLocked, int numLeases, bool allowRerequest)
		{
			this.addFeature(featureType, expirationDate, nodeLocked, numLeases, type, allowRerequest);
		}
		/// <param name="featureTypeName">The assembly-qualified name of the feature type to create (which must be an AvailableFeature)</param>
		/// <param name="type">Feature type (only used in controlling the behavior of open-ended leases)</param>
		/// <param name="expirationDate">the date the feature expiration</param>
		/// <param name="nodeLocked">whether the feature is nodelocked</param>
		/// <param name="numLeases">The name leases allowed for this feature (only used with Volatile features)</param>
		/// <param name="allowRerequest">whether to allow this feature to be re-requested if it had already been requested</param>
		protected void AddFeature(string featureTypeName, FeatureType type, DateTime expirationDate, bool nodeLocked, int numLeases, bool allowRerequest)
		{
			this.addFeature(featureTypeName, expirationDate, nodeLocked, numLeases, type, allowRerequest);
		}
		/// <summary>Gets the ID of the Key</summary>
		public Guid Id { get { return this._id; } }

		/// <summary>Gets the context identifier for the Key</summary>
		public string ContextIdentifier { get { return this._contextIdentifier; } }

		/// <summary>Gets the node identifier for the Key</summary>
		public string NodeIdentifier { get { return this._nodeIdentifier; } }

		/// <summary>Gets the context identifier for the Key</summary>
		public string ContextIdentifierMatch { get { return this._contextIdentifierMatch; } }

		/// <summary>Gets the node identifier for the Key</summary>
		public string NodeIdentifierMatch { get { return this._nodeIdentifierMatch; } }

		/// <summary>Gets the number of feature leases for a specified feature</summary>
		/// <param name="name">The feature name for which to return its lease count</param>
		/// <returns>The number of feature leases for the specified feature</returns>
		public int GetFeatureLeases(LicensedFeatures name)
		{
			AvailableFeature af = AvailableFeature.Translate(name);
			return this.GetFeatureLeases(af.GetType());
		}
		/// <summary>Gets the number of feature leases for a specified feature</summary>
		/// <param name="featureTypeName">The feature name for which to return its lease count</param>
		/// <returns>The number of feature leases for the specified feature</returns>
		public int GetFeatureLeases(string featureTypeName)
		{
			// Starting at zero means an unknown feature, or one whose entries all have zero or
			// fewer leases, returns 0. Expired entries still count here, unlike in
			// IsFeatureLicensed.
			int maxLeases = 0;
			foreach(LicensedFeature f in this.Features)
			{
				// If the same feature appears more than once, the largest lease count wins. For
				// example, entries with 5 and 12 leases return 12.
				if (f.NumberOfLeases > maxLeases && f.FeatureTypeName.Equals(featureTypeName, StringComparison.OrdinalIgnoreCase))
					maxLeases = f.NumberOfLeases;
			}
			return maxLeases;
		}
		/// <summary>Gets the number of feature leases for a specified feature</summary>
		/// <param name="featureType">The licensed feature for which to return its lease count</param>
		/// <returns>The number of feature leases for the specified feature</returns>
		public int GetFeatureLeases(Type featureType)
		{
			return this.GetFeatureLeases(featureType.AssemblyQualifiedName);
		}
		/// <summary>A list of the features licensed by this Key</summary>
		public LicensedFeature[] Features
		{
			get 
			{
				// Returns a copy, so callers cannot change the key's own list. An empty list is
				// created lazily when no feature was ever added.
				if (this._features == null) this._features = new List<LicensedFeature>();
				return this._features.ToArray();
			}
		}
		/// <summary>Gets the date on which the Key was created</summary>
		public DateTime CreationDate { get { return this._creationDate; } }

		/// <summary>Gets the display name for the Key</summary>
		public string DisplayName
		{
			get { return string.Format("{0}.{1} ({2})", this._contextIdentifier, this._nodeIdentifier, this._id); }
		}
		/// <summary>Determines whether this key is newer than the specified key</summary>
		public bool IsNewerThan(Key key) { return this.CreationDate > key.CreationDate; }

		
		/// <summary>Deterimines whether this Key licenses any unexpired features with the specified name</summary>
		/// <param name="feature">The name of the feature to query</param>
		/// <returns>true if the Key licenses any feature with the specified name, false otherwise</returns>
		public bool IsFeatureLicensed(LicensedFeatures feature)
		{
			foreach(LicensedFeature f in this._features) {
				// Unlike the string overloads, this compares type names case-sensitively. It also
				// reads _features directly, so on a key with no features it will fail on the null
				// list rather than return false.
				if (!f.IsExpired && f.FeatureTypeName.Equals(AvailableFeature.Translate(feature).GetType().AssemblyQualifiedName)) {
					return true;
				}
			}
			return false;
		}
		/// <summary>Deterimines whether this Key licenses any unexpired features with the specified feature type name</summary>
		/// <param name="featureTypeName">The assembly qualified name of AvailableFeature to query</param>
		/// <returns>true if the Key licenses any feature with the specified name, false otherwise</returns>
		public bool IsFeatureLicensed(string featureTypeName)
		{
			DateTime dummy;
			return this.isFeatureLicensed(featureTypeName, out dummy);
		}
		public bool IsFeatureLicensed(string featureTypeName, out DateTime expirationDate)
		{
			return this.isFeatureLicensed(featureTypeName, out expirationDate);
		}

		/// <summary>Gets a description of the specified feature from the Key (only used for diagnostic and programmatic inspection purposes)</summary>
		/// <param name="feature">The feature name to obtain</param>
		/// <returns>A LicensedFeature instance of the description of the feature from the license; null if no description exists</returns>
		public LicensedFeature GetLicensedFeature(LicensedFeatures feature)
		{
			AvailableFeature af = AvailableFeature.Translate(feature);
			return this.GetLicensedFeature(af.GetType());
		}
		/// <summary>Gets a description of the specified feature from the Key (only used for diagnostic and programmatic inspection purposes)</summary>
		/// <param name="featureTypeName">The assemlby-qualified name of the AvailableFeature to obtain</param>
		/// <returns>A LicensedFeature instance of the description of the feature from the license; null if no description exists</returns>
		public LicensedFeature GetLicensedFeature(string featureTypeName)
		{
			// This uses exact, case-sensitive equality and returns the first match, even if it is
			// expired. Like line 161, it reads _features without the null guard used by Features.
			return this._features.Find((LicensedFeature f)=>{ return f.FeatureTypeName == featureTypeName; });
		}
		/// <summary>Gets a description of the specified feature from the Key (only used for diagnostic and programmatic inspection purposes)</summary>
		/// <param name="featureType">The feature type to obtain</param>
		/// <returns>A LicensedFeature instance of the description of the feature from the license; null if no description exists</returns>
		public LicensedFeature GetLicensedFeature(Type featureType)
		{
			return this.GetLicensedFeature(featureType.AssemblyQualifiedName);
		}
		/// <summary>Verifies whether at least one of the specified node identifiers matches the node ID of this key.</summary>
		public bool ContainsNodeId(string[] nodeIds)
		{
			bool result = false;
			foreach(string nodeId in nodeIds)
			{
				// Requires an exact, case-insensitive match against the raw node ID, wildcard
				// included. Use ContainsPartialNodeId when the key carries a "*".
				if (nodeId.Equals(this._nodeIdentifier, StringComparison.OrdinalIgnoreCase)) {
					result = true;
					break;
				}
			}
			return result;
		}
		public bool ContainsPartialNodeId(string[] nodeIds)
		{
			bool result = false;
			foreach(string nodeId in nodeIds)
			{
				// This is a suffix match against the node ID with "*" removed. For example, the
				// key "*01" matches "host01". If any element of nodeIds is null, this line throws.
				if(nodeId.EndsWith(this._nodeIdentifierMatch, StringComparison.OrdinalIgnoreCase)) {
					result = true;
					break;
				}
			}
			return result;
		}
		/// <summary>Verifies whether the context identifier is "*"</summary>
		public bool IsContextIdWildcard {
			get { return this._contextIdentifier.Equals("*");}
		}
		/// <summary>Verifies whether the context ID starts with the wildcard "*" character</summary>
		public bool ContextIdContainsWildcard {
			// Context IDs carry the wildcard as a prefix, while node IDs carry it as a suffix (see
			// NodeIdContainsWildcard).
			get { return this._contextIdentifier.StartsWith("*");}
		}
		/// <summary>Verifies whether the node identifier is "*"</summary>
		public bool IsNodeIdWildcard {
			get { return this._nodeIdentifier.Equals("*");}
		}
		/// <summary>Verifies whether the node ID ends with the wildcard "*" character</summary>
		public bool NodeIdContainsWildcard {
			get { return this._nodeIdentifier.EndsWith("*");}
		}
		/// <summary>Returns the log for the Key</summary>
		protected log4net.ILog Log {
			get {
				// The logger is cached in one static field shared by all subclasses. It is named
				// after whichever subclass touched it first, so every later key type logs under
				// that name.
				if (Key._log == null) Key._log = log4net.LogManager.GetLogger(this.GetType());
				return Key._log;
			}
		}

		/// <summary>Returns a string representation of the Key, detailing its properties and available features</summary>
		/// <returns>A string containing details of the Key</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("ID: {0}{1}", this._id.ToString(), Environment.NewLine);
			sb.AppendFormat("Context ID: {0}{1}", this._contextIdentifier.ToString(), Environment.NewLine);
			sb.AppendFormat("Node ID: {0}{1}", this._nodeIdentifier.ToString(), Environment.NewLine);
			sb.AppendFormat("Key Class Name: {0}{1}", GetType().FullName, Environment.NewLine);
			sb.AppendFormat("Key File Name: {0}{1}", GetType().Assembly.Location, Environment.NewLine);
			sb.AppendLine("Features:");
			foreach(LicensedFeature f in this.Features){
				sb.AppendFormat("\t{0}{1}", f.ToString(), Environment.NewLine);
			}
			return sb.ToString();
		}
		/// <summary>Deterimines whether this Key licenses any unexpired features with the specified name</summary>
		/// <param name="featureTypeName">The assembly-qualified name of a type derived from AvailableFeature that is presumably licensed by this Key</param>
		/// <returns>true if the Key licenses any feature with the specified name, false otherwise</returns>
		private bool isFeatureLicensed(string featureTypeName, out DateTime expirationDate)
		{
			// This returns the first unexpired match, so when one feature has several entries, the
			// reported expiration date depends on the order in which they were added.
			foreach(LicensedFeature f in this._features) {
				if (!f.IsExpired && f.FeatureTypeName.Equals(featureTypeName, StringComparison.OrdinalIgnoreCase)) {
					expirationDate = f.ExpirationDate;
					return true;
				}
			}
			// DateTime.MinValue signals "not licensed" in the out parameter.
			expirationDate = DateTime.MinValue;
			return false;
		}

		private void addFeature(LicensedFeature feature)
		{
			if (this._features == null) this._features = new List<LicensedFeature>();
			this._features.Add(feature);
		}
		private void addFeature(Type featureType, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type, bool allowRerequest)
		{
			// A null type is rejected with the same ArgumentException as a type that does not
			// derive from AvailableFeature.
			if (featureType != null && typeof(AvailableFeature).IsAssignableFrom(featureType)) {
				this.addFeature(featureType.AssemblyQualifiedName, expirationDate, nodeLocked, numLeases, type, allowRerequest);
			} else { 
				throw new ArgumentException(string.Format("featureType [{0}] does not derive from FeatureDefinition", featureType == null ? "[null]" : featureType.FullName));
			}
		}
		private void addFeature(string featureTypeName, DateTime expirationDate, bool nodeLocked, int numLeases, FeatureType type, bool allowRerequest)
		{
			LicensedFeature f = new LicensedFeature(featureTypeName, expirationDate, nodeLocked, numLeases, type, allowRerequest);
			this.addFeature(f);
		}

		/// <summary>
		/// This uses a fixed Key category, separate from the per-subclass logger in Log.
		/// </summary>
		private static log4net.ILog _baseLog = log4net.LogManager.GetLogger(typeof(Key));
		private static log4net.ILog _log = null;


		private Guid _id = Guid.Empty;
		private string _nodeIdentifier = null;
		private string _contextIdentifier = null;
		private string _nodeIdentifierMatch = null;
		private string _contextIdentifierMatch = null;
		private DateTime _creationDate = DateTime.MinValue;
		private List<LicensedFeature> _features = null;
	}
}
