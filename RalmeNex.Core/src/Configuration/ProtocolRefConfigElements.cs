/*
 * BasicMap collection of ProtocolRefConfigElement entries written as <ref> children and keyed by
 * their Protocol string, which the string indexer uses for lookup and replacement. Deserializing
 * an empty list raises a configuration error. Binary serialization stores a count and then one
 * value per entry.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Configuration
{
	[Serializable]
	[ConfigurationCollection(typeof(ProtocolRefConfigElement), CollectionType=ConfigurationElementCollectionType.BasicMap)]
	public class ProtocolRefConfigElements : ConfigurationElementCollection, ISerializable
	{
		private static ConfigurationPropertyCollection _props;

		static ProtocolRefConfigElements()
		{
			_props = new ConfigurationPropertyCollection();
		}

		public ProtocolRefConfigElements(){}

		/// <summary>
		/// Rebuilds entries in stored order: with prefcnt 2 it reads "pref-0" and then "pref-1",
		/// and each is assigned at index i, which equals Count at that moment and so appends.
		/// </summary>
		protected ProtocolRefConfigElements(SerializationInfo info, StreamingContext context)
		{
			int count = info.GetInt32("prefcnt");
			for (int i = 0 ; i < count ; i++)
			{
				this[i] = (ProtocolRefConfigElement)info.GetValue(String.Format("pref-{0}", i), typeof(ProtocolRefConfigElement));
			}
		}

		public ProtocolRefConfigElement this[int idx]
		{
			get { return (ProtocolRefConfigElement)BaseGet(idx); }
			set
			{
				// Count is checked first because BaseGet(int) throws past the end; an existing
				// slot is removed and the new element inserted at the same index.
				if ((idx < Count) && (BaseGet(idx) != null))
				{
					BaseRemoveAt(idx);
				}
				BaseAdd(idx, value);
			}
		}

		public new ProtocolRefConfigElement this[string name]
		{
			get { return (ProtocolRefConfigElement)BaseGet(name); }
			set
			{
				if (BaseGet(name) == null)
				{
					BaseAdd(value, false);
				}
				else
				{
					BaseRemove(name);
					if (value != null)
					{
						BaseAdd(value, false);
					}
				}
			}
		}

		protected override string ElementName
		{
			get { return "ref"; }
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get { return _props; }
		}

		public override ConfigurationElementCollectionType CollectionType
		{
			get { return ConfigurationElementCollectionType.BasicMap; }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new ProtocolRefConfigElement();
		}

		/// <summary>
		/// The key is Protocol, so refs in one collection are told apart by protocol name and not
		/// by any other field.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			ProtocolRefConfigElement pec = element as ProtocolRefConfigElement;
			if (pec != null)
			{
				return pec.Protocol;
			}
			return null;
		}

        protected override void DeserializeElement(System.Xml.XmlReader reader, bool serializeCollectionKey)
        {
            base.DeserializeElement(reader, serializeCollectionKey);
            if (Count == 0)
            {
                throw new ConfigurationErrorsException(string.Format("{0} must contain values", this.GetType().Name));
            }
        }
		
		#region ISerializable Members

		/// <summary>
		/// Stores Count under "prefcnt", then each element under "pref-i" in enumeration order,
		/// matching the keys and the order the protected constructor reads.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("prefcnt", Count);

			int i = 0;
			foreach(ProtocolRefConfigElement el in this)
			{
				info.AddValue(String.Format("pref-{0}", i++), el, typeof(ProtocolRefConfigElement));
			}
		}

		#endregion
	}
}
