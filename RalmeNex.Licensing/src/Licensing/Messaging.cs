using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using log4net;

namespace RalmeNex.Licensing
{
	[Serializable()]
	public class AcquisitionRequest
	{
		private string _id = null;
		private string _contextId = null;
		private string[] _nodeIds = null;
		private List<FeatureRequest> _features;

		public AcquisitionRequest(string contextId, string[] nodeIds)
		{
			// A new GUID per request, so two requests with the same context and nodes still have
			// distinct Ids.
			_id = Guid.NewGuid().ToString();
			_contextId = contextId;
			_nodeIds = nodeIds;
			_features = new List<FeatureRequest>();
		}

		public string Id { get { return _id; } }
		public string ContextId { get { return _contextId; } }
		public string[] NodeIds { get { return _nodeIds; } }

		public bool ContainsNodeId(string nodeId)
		{
			return KeyManager.ContainsNodeId(nodeId, _nodeIds);
		}

		public bool ContainsPartialNodeId(string nodeId)
		{
			return KeyManager.ContainsPartialNodeId(nodeId, _nodeIds);
		}

		public void AddFeatureRequest(LicensedFeatures feature, int numLeases)
		{
			_features.Add(new FeatureRequest(feature, numLeases));
		}

		public void AddFeatureRequest(Type featureType, int numLeases)
		{
			_features.Add(new FeatureRequest(featureType, numLeases));
		}

		public void AddFeatureRequest(string featureTypeName, int numLeases)
		{
			_features.Add(new FeatureRequest(featureTypeName, numLeases));
		}

		public void AddFeatureRequest(string featureTypeName, int numLeases, string tag)
		{
			_features.Add(new FeatureRequest(featureTypeName, numLeases, tag));
		}

		public void AddFeatureRequest(LicensedFeatures feature, int numLeasesRequested, int numLeasesHeld)
		{
			_features.Add(new FeatureRequest(feature, numLeasesRequested, numLeasesHeld));
		}

		/// <summary>
		/// Returns a copy, so changes to the array do not reach the request.
		/// </summary>
		public FeatureRequest[] FeatureRequests { get { return _features.ToArray(); } }

		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendFormat("ContextId: {0} NodeIds: ", _contextId);
			// NodeIds must not be null here, or ToString throws NullReferenceException.
			for (int i = 0; i < _nodeIds.Length; i++)
			{
				if (i == 0)
					sb.AppendFormat("[{0}]", _nodeIds[i]);
				else
					sb.AppendFormat(", [{0}]", _nodeIds[i]);
			}
			sb.Append(" Features: ");
			for (int i = 0; i < _features.Count; i++)
			{
				if (i == 0)
					sb.Append(_features[i].ToString());
				else
					sb.AppendFormat(", {0}", _features[i].ToString());
			}

			return sb.ToString();
		}
	}

	[Serializable]
	public class AcquisitionResponse
	{
		private AcquisitionRequest _acquisitionRequest;
		private List<FeatureResponse> _responses;
		/// <summary>
		/// Raised only by the success overloads of AddResponse, so it never exceeds the number of
		/// responses.
		/// </summary>
		private int _successfulResponses = 0;
		private int _lockLeaseTimeout = 0;

		public AcquisitionResponse(AcquisitionRequest acquisitionRequest, int lockLeaseTimeout)
		{
			_acquisitionRequest = acquisitionRequest;
			_lockLeaseTimeout = lockLeaseTimeout;
			_responses = new List<FeatureResponse>();
		}

		/// <summary>
		/// The context and node values are read through the original request, not copied.
		/// </summary>
		public string AcquisitionId { get { return _acquisitionRequest.Id; } }
		public string ContextId { get { return _acquisitionRequest.ContextId; } }
		public string[] NodeIds { get { return _acquisitionRequest.NodeIds; } }
		public int LockLeaseTimeout { get { return _lockLeaseTimeout; } }

		public FeatureResponse GetResponse(LicensedFeatures feature)
		{
			AvailableFeature svcPers = AvailableFeature.Translate(feature);
			return GetResponse(svcPers.GetType());
		}

		public FeatureResponse GetResponse(string featureTypeName)
		{
			// Exact, case-sensitive comparison on the assembly-qualified name; the first match is
			// returned, or null if none.
			return _responses.Find(fr => fr.TypeName == featureTypeName);
		}

		public FeatureResponse GetResponse(Type featureType)
		{
			// Must be the same form FeatureRequest stores, the assembly-qualified name, or no
			// response is found.
			return GetResponse(featureType.AssemblyQualifiedName);
		}

		public FeatureResponse[] Responses { get { return _responses.ToArray(); } }

		public FeatureResponse AddResponse(FeatureRequest request, FeatureType type)
		{
			FeatureResponse response = new FeatureResponse(request, type);
			// The requester's tag is copied so the response can be matched back to its source.
			response.Tag = request.Tag;
			_responses.Add(response);
			_successfulResponses++;

			return response;
		}

		public FeatureResponse AddResponse(FeatureRequest request, FeatureType type, bool isReRequest)
		{
			FeatureResponse response = new FeatureResponse(request, type, isReRequest);
			response.Tag = request.Tag;
			_responses.Add(response);
			_successfulResponses++;

			return response;
		}

		// Typically used for failure reasons, but could also be used for success reasons.
		public void AddFailureReason(FeatureRequest request, string failureReason)
		{
			// Acquiring upgrades apparently don't send a response with existing value, so we have to update
			// it with the returned failure reason
			var next = _responses.Find(fr => (fr.TypeName == request.TypeName) && (fr.KeyAcquired == false));

			// Only the first response for the same type name that was not acquired gets the extra
			// reason. If there is none, including when every response for that type was granted,
			// the reason is dropped without notice.
			if (next != null)
			{
				// A null FailureReason concatenates as empty, so the result then starts with a
				// newline followed by the new reason.
				next.FailureReason += System.Environment.NewLine + string.Format("{0}", failureReason);
			}
		}

		public FeatureResponse AddResponse(FeatureRequest request, string failureReason, FeatureType type)
		{
			FeatureResponse response = new FeatureResponse(request, failureReason, type);
			response.Tag = request.Tag;
			_responses.Add(response);
			return response;
		}

		public bool AllSuccessful
		{
			get
			{
				// Only the two success overloads of AddResponse raise the success count; the
				// failure overload does not. This is therefore true when every response was a
				// grant, and also when no responses have been added.
				return (_responses.Count == _successfulResponses);
			}
		}

		public int SuccessfulResponses
		{
			get
			{
				return _successfulResponses;
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("AcquisitionId: {0}{1}", AcquisitionId, System.Environment.NewLine);
			sb.AppendFormat("ContextId: {0}{1}", ContextId, System.Environment.NewLine);
			sb.Append("NodeId: ");
			bool first = true;

			foreach (string nodeId in NodeIds)
			{
				if (first)
				{
					first = false;
					sb.AppendFormat("[{0}]", nodeId);
				}
				else
				{
					sb.AppendFormat(", [{0}]", nodeId);
				}
			}

			sb.AppendLine();
			// Counts the features requested, which can differ from the number of responses listed
			// below.
			sb.AppendFormat("Num Features Requested: {0}{1}", _acquisitionRequest.FeatureRequests.Length, System.Environment.NewLine);
			sb.AppendLine();
			sb.AppendLine("Feature Responses:");

			int i = 1;
			foreach (FeatureResponse response in _responses)
			{
				// Arguments are indexed out of order: {1} is the running number, {0} the type name
				// and {2} the lease count. The failure reason appears only when the key was not
				// acquired.
				sb.AppendFormat("\tResponse[{1}]: {0} ({2}) -> [{3}Acquired] {4} {5}", response.TypeName, i++, response.NumberOfLeasesGranted, response.KeyAcquired ? string.Empty : "Not ", response.KeyAcquired ? string.Empty : response.FailureReason, System.Environment.NewLine);
			}

			return sb.ToString();
		}
	}

	[Serializable]
	public class AuditResult
	{
		private bool _changed = false;
		private int _delta = 0;

		public AuditResult()
		{
		}

		public AuditResult(bool changed, int delta)
		{
			this._changed = changed;
			this._delta = delta;
		}

		public bool Changed
		{
			get
			{
				return _changed;
			}

			set
			{
				_changed = value;
			}
		}

		public int Delta
		{
			get
			{
				return _delta;
			}

			set
			{
				_delta = value;
			}
		}
	}

	/// <summary>
	/// Serializes a Dictionary<K,V> using XmlSerializer classes.
	/// Unlike NetDataContractSerializer, which can serialize IDictionary implementers in a simple way,
	/// XmlSerializer cannot serialize an IDictionary implementer, so we work around it here.
	/// 
	/// Rather than modify the message classes to handle this serialization internally (i.e.in the IXmlSerializable implementation),
	/// we provide this class which allows users of the message classes to serialize manually if have the need to.
	/// </summary>
	/// <typeparam name="K">Dictionary key type</typeparam>
	/// <typeparam name="V">Dictionary value type</typeparam>
	public class XmlDictionarySerializer<K, V>
	{
		/// <summary>
		/// A single serializer for the list-of-pairs type serves all reads and writes of this
		/// instance.
		/// </summary>
		private System.Xml.Serialization.XmlSerializer _serializer =
				 new System.Xml.Serialization.XmlSerializer(typeof(List<SerializableKeyValuePair<K, V>>));

		public void Serialize(Dictionary<K, V> dictionary, XmlWriter serializationStream)
		{
			_serializer.Serialize(serializationStream, buildItemList(dictionary));
		}

		public void Serialize(Dictionary<K, V> dictionary, TextWriter serializationStream)
		{
			_serializer.Serialize(serializationStream, buildItemList(dictionary));
		}

		public void Serialize(Dictionary<K, V> dictionary, Stream serializationStream)
		{
			_serializer.Serialize(serializationStream, buildItemList(dictionary));
		}

		public Dictionary<K, V> Deserialize(XmlReader serializationStream)
		{
			// If the root is not this list type, the as-cast yields null and buildDictionary
			// throws NullReferenceException on Count.
			List<SerializableKeyValuePair<K, V>> deserializedDictionaryItems = _serializer.Deserialize(serializationStream) as List<SerializableKeyValuePair<K, V>>;
			return buildDictionary(deserializedDictionaryItems);
		}

		public Dictionary<K, V> Deserialize(TextReader serializationStream)
		{
			List<SerializableKeyValuePair<K, V>> deserializedDictionaryItems = _serializer.Deserialize(serializationStream) as List<SerializableKeyValuePair<K, V>>;
			return buildDictionary(deserializedDictionaryItems);
		}

		public Dictionary<K, V> Deserialize(Stream serializationStream)
		{
			List<SerializableKeyValuePair<K, V>> deserializedDictionaryItems = _serializer.Deserialize(serializationStream) as List<SerializableKeyValuePair<K, V>>;
			return buildDictionary(deserializedDictionaryItems);
		}

		private List<SerializableKeyValuePair<K, V>> buildItemList(Dictionary<K, V> dictionary)
		{
			// Convert to serializable dictionary item collection
			List<SerializableKeyValuePair<K, V>> dictionaryItems = new List<SerializableKeyValuePair<K, V>>();
			// Items are written in the dictionary's enumeration order.
			foreach (KeyValuePair<K, V> pair in dictionary)
			{
				dictionaryItems.Add(new SerializableKeyValuePair<K, V>(pair));
			}
			return dictionaryItems;
		}

		private Dictionary<K, V> buildDictionary(List<SerializableKeyValuePair<K, V>> dictionaryItems)
		{
			// Convert back into dictionary
			Dictionary<K, V> retDictionary = new Dictionary<K, V>(dictionaryItems.Count);
			foreach (SerializableKeyValuePair<K, V> item in dictionaryItems)
			{
				// Add throws ArgumentException on a repeated key, so XML holding the same key
				// twice cannot be read back.
				retDictionary.Add(item.Key, item.Value);
			}
			return retDictionary;
		}
	}

	/// <summary>
	/// The AvailableFeatureSet class is used to find and initialize all available feature controllers.  
	/// 
	/// This functionality replaces the old method of having a static marked feature definition implementation
	/// type to avoid having to instantiate the type.  Previously, since the database host type and password
	/// had to be known in advance by the application using the Licensing client API, any type that needed
	/// access to the feature definitions had to reference the producer assembly.  Now, this class can be
	/// used to locate the feature definitions types (classes that subclass AvailableFeature), instantiate
	/// the types, and use them as needed without having to reference those types in the source code.
	/// 
	/// Example:
	/// -----------------------------------------------------------------------------------------------
	///	string binFilePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
	/// AvailableFeatureSet available = AvailableFeatureSet.LoadFeatures(binFilePath, "MeasureBowl.Lic.*.dll");
	/// 
	/// if (available.IsAvailable(featureTypeName))
	/// {
	///		AvailableFeature feature = available.Features.Find(featureTypeName);
	///		// Now we have an instance of the specified AvailableFeature type found by the
	///		// GetFeature method
	///		
	///		// ...
	/// }
	/// </summary>
	public class AvailableFeatureSet
	{
		private static ILog _log = LogManager.GetLogger(typeof(AvailableFeatureSet));
		private List<string> _filters;
		private Dictionary<string, AvailableFeature> _features = new Dictionary<string, AvailableFeature>();
		private List<System.IO.DirectoryInfo> _directoriesSearched = new List<DirectoryInfo>();

		/// <summary>
		/// Instances exist only through LoadFeatures, so every set has been scanned at least once.
		/// </summary>
		private AvailableFeatureSet()
		{
			_filters = new List<string>();
		}

		public int Count { get { return _features.Count; } }

		/// <summary>
		/// Returns list of directories searched for license assemblies
		/// </summary>
		public IEnumerable<System.IO.DirectoryInfo> DirectoriesSearched { get { return _directoriesSearched; } }

		/// <summary>
		/// Determines if specified AvailableFeature instance is available to be acquired
		/// </summary>
		/// <param name="featureTypeName">The AssemblyNameQualified type name of the feature instance to 
		/// find in the set of available features</param>
		/// <returns>True if specified type is contained in the feature set, otherwise false.</returns>
		public bool IsAvailable(string featureTypeName)
		{
			// The key is the exact assembly-qualified name, so version, culture and public key
			// token must all match, and comparison is case-sensitive.
			return _features.ContainsKey(featureTypeName);
		}

		/// <summary>
		/// Returns list of all features available to be acquired
		/// </summary>
		/// <returns>Collection of AvailableFeature instances representing features available
		/// to be acquired.</returns>
		public IEnumerable<AvailableFeature> GetFeatures()
		{
			return GetFeatures(fd => true);
		}

		/// <summary>
		/// Returns list of all features that match the supplied predicate
		/// </summary>
		/// <param name="match">nonnull Predicate delegate used to match subset of available features.</param>
		/// <returns>Enumerable list of all feature definitions matching the supplied
		/// criteria</returns>
		public IEnumerable<AvailableFeature> GetFeatures(Predicate<AvailableFeature> match)
		{
			// This is an iterator, so match runs only when the caller enumerates. A null match
			// fails then, not at the call, and a Reload during enumeration changes the dictionary
			// and throws InvalidOperationException.
			foreach (string typeName in _features.Keys)
			{
				if (match(_features[typeName]))
				{
					yield return _features[typeName];
				}
			}

			yield break;
		}

		/// <summary>
		/// Clears the feature list and reloads from the previously specified directory and filters.
		/// </summary>
		public void Reload()
		{
			List<string> sDirs = new List<string>();
			foreach (var origDir in _directoriesSearched)
			{
				sDirs.Add(origDir.FullName);
			}
			// Reuses the stored directories as full paths, which the Uri parse in loadFeatures
			// accepts because they are absolute.
			loadFeatures(this, sDirs.ToArray(), _filters.ToArray());
		}

		/// <summary>
		/// Loads feature definitions needed to manage features provided by the licensing service.
		/// The GetAvailableFeatures method provides a common method for extending the licensing service
		/// by providing a method to discover and load the service and algorithm components needed for
		/// managing new feature instances.
		/// 
		/// 
		/// By using a combination of the searchDirs and name filters, youmay build an extensible approach for
		/// organizing the AvailableFeature subclasses needed by your licensing implementation.  This allows 
		/// you to separate logically application componenst that require different licensing features.
		/// </summary>
		/// <param name="searchDirs">One or more paths containing feature assemblies specifying
		/// the currently available features.</param>
		/// <param name="assemblyFilter">File name filter specifying file filter and search pattern for locating
		/// assembly files containing the required feature definition types.</param>
		/// <returns>AvailableFeatureSet instance</returns>
		public static AvailableFeatureSet LoadFeatures(params string[] assemblyFilter)
		{
			// CodeBase is a file URI, which is why loadFeatures parses each directory as a Uri.
			// The directory is that of the assembly holding this class.
			return LoadFeatures(new string[] { Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase) }, assemblyFilter);
		}

		/// <summary>
		/// Loads feature definitions needed to manage features provided by the licensing service.
		/// The GetAvailableFeatures method provides a common method for extending the licensing service
		/// by providing a method to discover and load the service and algorithm components needed for
		/// managing new feature instances.
		/// 
		/// 
		/// By using a combination of the searchDirs and name filters, youmay build an extensible approach for
		/// organizing the AvailableFeature subclasses needed by your licensing implementation.  This allows 
		/// you to separate logically application componenst that require different licensing features.
		/// </summary>
		/// <param name="searchDirs">One or more paths containing feature assemblies specifying
		/// the currently available features.</param>
		/// <param name="assemblyFilters">File name filter specifying file filter and search pattern for locating
		/// assembly files containing the required feature definition types.</param>
		/// <returns>AvailableFeatureSet instance</returns>
		public static AvailableFeatureSet LoadFeatures(string[] searchDirs, params string[] assemblyFilters)
		{
			AvailableFeatureSet features = new AvailableFeatureSet();
			loadFeatures(features, searchDirs, assemblyFilters);
			return features;
		}

		/// <summary>
		/// Loads feature definitions needed to manage features provided by the licensing service.
		/// The GetAvailableFeatures method provides a common method for extending the licensing service
		/// by providing a method to discover and load the service and algorithm components needed for
		/// managing new feature instances.
		/// 
		/// 
		/// By using a combination of the searchDirs and name filters, youmay build an extensible approach for
		/// organizing the AvailableFeature subclasses needed by your licensing implementation.  This allows 
		/// you to separate logically application componenst that require different licensing features.
		/// </summary>
		/// <param name="searchDirs">One or more paths containing feature assemblies specifying
		/// the currently available features.</param>
		/// <param name="assemblyFilters">File name filter specifying file filter and search pattern for locating
		/// assembly files containing the required feature definition types.</param>
		private static void loadFeatures(AvailableFeatureSet set, string[] searchDirs, params string[] assemblyFilters)
		{
			// Features and filters are cleared before scanning, so if an assembly fails to load
			// below, the exception leaves the set holding only what was found before it.
			set._features.Clear();
			set._filters.Clear();
			set._filters.AddRange(assemblyFilters);

			foreach (string sDir in searchDirs)
			{
				// new Uri accepts both file URIs such as those built from CodeBase and absolute
				// local paths; LocalPath turns either into a file system path. A relative path
				// throws UriFormatException.
				Uri uri = new Uri(sDir);
				DirectoryInfo di = new DirectoryInfo(uri.LocalPath);

				if (di.Exists)
				{
					foreach (string fltr in assemblyFilters)
					{
						FileInfo[] afiles = di.GetFiles(fltr);
						foreach (FileInfo fi in afiles)
						{
							List<Type> typeDefs = getFeatureDefs(fi);
							foreach (Type avType in typeDefs)
							{
								// The first definition found for an assembly-qualified name wins,
								// in the order of directories, then filters. A file matched by
								// several filters is scanned again, but its types are then skipped
								// as duplicates.
								if (!set._features.ContainsKey(avType.AssemblyQualifiedName))
								{
									// Activator needs a public parameterless constructor and
									// throws MissingMethodException otherwise. The cast cannot
									// yield null here because getFeatureDefs only returns types
									// assignable to AvailableFeature.
									set._features.Add(avType.AssemblyQualifiedName, Activator.CreateInstance(avType) as AvailableFeature);
								}
							}
						}
					}

					if (!set._directoriesSearched.Contains(di))
						set._directoriesSearched.Add(di);
				}
				else
				{
					// A missing directory is logged, not thrown, and is not added to the searched
					// list, so Reload will not try it again.
					_log.InfoFormat("Unable to load feature definitions from [{0}]; directory not found.", di.FullName);
				}
			}
		}

		private static List<Type> getFeatureDefs(FileInfo fi)
		{
			List<Type> defList = new List<Type>();
			Type svtDefType = typeof(AvailableFeature);

			// A file removed between listing and loading yields an empty list rather than an
			// error.
			if (fi.Exists)
			{
				// Locate all the feature definition types in the blueprint assembly using reflection
				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Searching assembly for AvailableFeature subclasses: [{0}]", fi.FullName);
				}

				// Bad or non-.NET files matched by the filter throw here, and nothing in this
				// class catches it.
				Assembly assmFrame = Assembly.LoadFile(fi.FullName);
				// Only public types are considered, so a non-public AvailableFeature subclass in a
				// plug-in file is never found.
				Type[] definitionTypes = assmFrame.GetExportedTypes();

				foreach (Type type in definitionTypes)
				{
					if (!type.IsAbstract)
					{
						if (svtDefType.IsAssignableFrom(type))
						{
							// Found one of our blueprint definitions - cache it for future use
							if (_log.IsDebugEnabled)
							{
								_log.DebugFormat("Found feature definition type: [{0}]", type.AssemblyQualifiedName);
							}
							defList.Add(type);
						}
					}
				}
			}
			return defList;
		}
	}

	/// <summary>
	/// Represents a feature found in a licensing assembly while searching the file system 
	/// to locate active features.
	/// </summary>
	[Serializable()]
	public class FeatureRequest
	{
		private string _featureTypeName;
		private int _numLeasesRequested;
		private int _numLeasesHeld;

		/// <summary>
		/// Starts as None and is never changed within this class.
		/// </summary>
		private FeatureResponseState _response = FeatureResponseState.None;
		private string _tag = null;

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="feature">The LicensedFeatures instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(LicensedFeatures feature, int numLeasesRequested) : this(feature, numLeasesRequested, string.Empty)
		{
		}

		/// <summary>
		/// Leases held default to -1, meaning none are held.
		/// </summary>
		public FeatureRequest(LicensedFeatures feature, int numLeasesRequested, string tag)
			: this(feature, numLeasesRequested, -1, tag)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="feature">The LicensedFeatures instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(LicensedFeatures feature, int numLeasesRequested, int numLeasesHeld)
			: this(feature, numLeasesRequested, numLeasesHeld, string.Empty)
		{
		}

		public FeatureRequest(LicensedFeatures feature, int numLeasesRequested, int numLeasesHeld, string tag)
		{
			AvailableFeature svcPers = AvailableFeature.Translate(feature);
			// The request stores only the assembly-qualified type name, so it matches responses
			// and feature sets that key on that same name.
			_featureTypeName = svcPers.GetType().AssemblyQualifiedName;
			_numLeasesRequested = numLeasesRequested;
			_numLeasesHeld = numLeasesHeld;
			_tag = tag;
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="featureTypeName">An AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(string featureTypeName, int numLeasesRequested) : this(featureTypeName, numLeasesRequested, -1)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="featureTypeName">An AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(string featureTypeName, int numLeasesRequested, string tag)
			: this(featureTypeName, numLeasesRequested, -1, tag)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="featureTypeName">An AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(string featureTypeName, int numLeasesRequested, int numLeasesHeld, string tag)
		{
			_featureTypeName = featureTypeName;
			_numLeasesRequested = numLeasesRequested;
			_numLeasesHeld = numLeasesHeld;
			_tag = tag;
		}

		/// <summary>
		/// Overloads that take no tag end here or in the constructor above with string.Empty, so
		/// Tag is null only when null is passed explicitly.
		/// </summary>
		public FeatureRequest(string featureTypeName, int numLeasesRequested, int numLeasesHeld)
			: this(featureTypeName, numLeasesRequested, numLeasesHeld, string.Empty)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="featureType">The Type of an AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(Type featureType, int numLeasesRequested) : this(featureType.AssemblyQualifiedName, numLeasesRequested, -1)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="featureType">The Type of an AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(Type featureType, int numLeasesRequested, int numLeasesHeld) : this(featureType.AssemblyQualifiedName, numLeasesRequested, numLeasesHeld)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="feature">The AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(AvailableFeature feature, int numLeasesRequested) : this(feature.GetType().AssemblyQualifiedName, numLeasesRequested, -1)
		{
		}

		/// <summary>
		/// FeatureRequest constructor with full parameters.
		/// </summary>
		/// <param name="feature">The AvailableFeature instance specifying the feature
		/// being requested.</param>
		/// <param name="numLeasesRequested">The number of feature instances requested.</param>
		public FeatureRequest(AvailableFeature feature, int numLeasesRequested, int numLeasesHeld) : this(feature.GetType().AssemblyQualifiedName, numLeasesRequested, numLeasesHeld)
		{
		}

		/// <summary>
		/// Gets the string name of the AvailableFeature instance found in the file.
		/// </summary>
		public string TypeName
		{
			get
			{
				return _featureTypeName;
			}
		}

		/// <summary>
		/// Gets the number of leases requested.
		/// </summary>
		public int NumberOfLeasesRequested
		{
			get
			{
				return _numLeasesRequested;
			}
		}

		/// <summary>
		/// Gets the number of leases held for the feature request.
		/// </summary>
		public int NumberOfLeasesHeld
		{
			get
			{
				return _numLeasesHeld;
			}
		}

		public bool IsNonvolatile
		{
			get
			{
				// A held count of -1, the default when none is given, and 0 both count as
				// volatile; only a positive held count does not.
				return _numLeasesHeld > 0;
			}
		}

		/// <summary>
		/// Reserved for future use.
		/// </summary>
		public FeatureResponseState FeatureResponseState
		{
			get
			{
				return _response;
			}

			set
			{
				_response = value;
			}
		}

		/// <summary>
		/// An arbitrary metadata specified by the requester. The tag can be used to identify
		/// the source of the request and may be used as a unique identifier for the requester.  The
		/// tag is not used by the licensing service, but is returned with the response so the
		/// requester can use it as a means of identifying and accepting/rejecting feature requests
		/// from a source.
		/// 
		/// Suggestion: If a lock applies limitations to the functionality provided to the user, call
		/// the tag API method first. Apply the corresponding logic to the source's capabilitiies
		/// given the state of the feature requested.
		/// </summary>
		public string Tag
		{
			get
			{
				return _tag;
			}

			set
			{
				_tag = value;
			}
		}

		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(_featureTypeName);
			sb.AppendFormat(" Requested #: {0}", _numLeasesRequested);
			sb.AppendFormat(" Held #: {0}", _numLeasesHeld);
			// An empty or whitespace tag is left out of the text.
			if (!string.IsNullOrWhiteSpace(_tag))
				sb.AppendFormat("  Tag: {0}", _tag);

			return sb.ToString();
		}
	}

	/// <summary>
	/// Represents lock acquisition response for a single lock.  Since LicenseSpring does not support
	/// feature requests persisted between an acquire-release cycle, the matching FeatureResponse
	/// instances need to be persisted in the application (i.e. cached to permanent store) to accomplish
	/// the same results.
	/// </summary>
	[Serializable()]
	public class FeatureResponse
	{
		private string _id;
		private FeatureRequest _request;
		private bool _keyAssigned;
		private string _failureReason;
		private FeatureType _featureType;
		private bool _isRerequest = false;
		private string _tag = null;

		/// <summary>
		/// Used internally for acquisition responses
		/// </summary>
		/// <param name="request"></param>
		/// <param name="type"></param>
		public FeatureResponse(FeatureRequest request, FeatureType type)
		{
			// Each response gets its own GUID, so Id is unique even for repeated responses to the
			// same request.
			_id = Guid.NewGuid().ToString();
			_request = request;
			_featureType = type;
			_keyAssigned = true;
			_isRerequest = false;
		}

		/// <summary>
		/// Used internally for failure responses
		/// </summary>
		/// <param name="request"></param>
		/// <param name="failureReason"></param>
		public FeatureResponse(FeatureRequest request, string failureReason, FeatureType type) : this(request, type)
		{
			// Chains to the success constructor first (new Id, request and type), then turns the
			// grant off and records the reason.
			_keyAssigned = false;
			_failureReason = failureReason;
		}

		/// <summary>
		/// Used internally for feature repeated request responses
		/// </summary>
		/// <param name="request"></param>
		/// <param name="type"></param>
		/// <param name="isReRequest"></param>
		public FeatureResponse(FeatureRequest request, FeatureType type, bool isReRequest) : this(request, type)
		{
			_isRerequest = isReRequest;
		}

		/// <summary>
		/// Gets the string name of the AvailableFeature instance found in the file.
		/// </summary>
		public string TypeName
		{
			get
			{
				return _request.TypeName;
			}
		}

		public FeatureType FeatureType
		{
			get
			{
				return _featureType;
			}
		}

		public int NumberOfLeasesGranted
		{
			get
			{
				// This is the request's requested count, not a separate granted count, and it is
				// the same whether or not KeyAcquired is true.
				return _request.NumberOfLeasesRequested;
			}
		}

		public bool IsReRequest
		{
			get
			{
				return _isRerequest;
			}
		}

		/// <summary>
		/// Gets the globally unique (GUID) identifier for the feature response.
		/// </summary>
		public string Id
		{
			get
			{
				return _id;
			}
		}

		/// <summary>
		/// Indicates if the desired feature key/lock is acquired in the local context
		/// </summary>
		public bool KeyAcquired
		{
			get
			{
				return _keyAssigned;
			}

			set
			{
				_keyAssigned = value;
			}
		}

		/// <summary>
		/// If KeyAcquired is false, contains the reason why the key was not acquired
		/// </summary>
		public string FailureReason
		{
			get
			{
				return _failureReason;
			}

			set
			{
				_failureReason = value;
			}
		}

		public string Tag { get => _tag; set => _tag = value; }
	}
}
