using System;
using System.Collections.Generic;

namespace RalmeNex.Licensing
{
	/// <summary>
	/// A dictionary entry that XmlSerializer can write and read (KeyValuePair has no setters);
	/// used by XmlDictionarySerializer.
	/// </summary>
	[Serializable]
	public class SerializableKeyValuePair<K, V>
	{
		public SerializableKeyValuePair() { }

		public SerializableKeyValuePair(KeyValuePair<K, V> pair)
		{
			Key = pair.Key;
			Value = pair.Value;
		}

		public K Key { get; set; }

		public V Value { get; set; }
	}
}
