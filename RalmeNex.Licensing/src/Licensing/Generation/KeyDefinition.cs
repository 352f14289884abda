using System;
using System.Collections.Generic;
using System.Xml;

namespace RalmeNex.Licensing.Generation
{
	/// <summary>
	/// One key of a license key file: the context and node it is issued for and its features.
	/// Written inside a key element as attributes plus one feature element per feature.
	/// </summary>
	[Serializable]
	public class KeyDefinition
	{
		public KeyDefinition()
		{
			_features = new List<FeatureDefinition>();
		}

		public KeyDefinition(string contextId, string nodeId) : this()
		{
			_contextId = contextId;
			_nodeId = nodeId;
		}

		public string ContextId { get { return _contextId; } }

		public string NodeId { get { return _nodeId; } }

		public List<FeatureDefinition> Features { get { return _features; } }

		/// <summary>
		/// Reads from the key element and leaves the reader on its end tag (or on the element
		/// itself when it is empty), where LicenseKeyFile moves on to the next key.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			_contextId = reader.GetAttribute("contextId");
			_nodeId = reader.GetAttribute("nodeId");
			_features.Clear();
			if (!reader.IsEmptyElement)
			{
				reader.Read();
				while (reader.Name == "feature")
				{
					FeatureDefinition fd = new FeatureDefinition();
					fd.ReadXml(reader);
					_features.Add(fd);
				}
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("contextId", _contextId);
			writer.WriteAttributeString("nodeId", _nodeId);
			foreach (FeatureDefinition fd in _features)
			{
				writer.WriteStartElement("feature");
				fd.WriteXml(writer);
				writer.WriteEndElement();
			}
		}

		private string _contextId;
		private string _nodeId;
		private List<FeatureDefinition> _features;
	}
}
