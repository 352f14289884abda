/*
 * Keyed collection of ProtocolConfigElement entries, read as a BasicMap of <protocol> children and
 * looked up by name or by position. Deserializing a section with no entries raises a configuration
 * error.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Configuration;

namespace RalmeNex.Configuration
{
	[Serializable]
	[ConfigurationCollection(typeof(ProtocolConfigElement), CollectionType=ConfigurationElementCollectionType.BasicMap)]
	public class ProtocolConfigElements : ConfigurationElementCollection
	{
		private static ConfigurationPropertyCollection _props;

		static ProtocolConfigElements()
		{
			_props = new ConfigurationPropertyCollection();
		}

		public ProtocolConfigElements(){}

		public ProtocolConfigElement this[int idx]
		{
			get { return (ProtocolConfigElement)BaseGet(idx); }
			set
			{
				// BaseGet(int) throws when idx is out of range, so it is asked only below Count;
				// idx equal to Count appends.
				if (idx < Count && BaseGet(idx) != null)
				{
					BaseRemoveAt(idx);
				}
				// Removing first and then inserting at the same index keeps the replacement in the
				// old element's position.
				BaseAdd(idx, value);
			}
		}

		public new ProtocolConfigElement this[string name]
		{
			get { return (ProtocolConfigElement)BaseGet(name); }
			// Setting a name that is present replaces its entry, and setting it to null removes
			// that entry.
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
			get { return "protocol"; }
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
			return new ProtocolConfigElement();
		}

		/// <summary>
		/// Entries are keyed by Name, which is the key the string indexer passes to BaseGet and
		/// BaseRemove.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			ProtocolConfigElement pce = element as ProtocolConfigElement;
			if (pce != null)
			{
				return pce.Name;
			}
			else return null;
		}

        protected override void DeserializeElement(System.Xml.XmlReader reader, bool serializeCollectionKey)
        {
            base.DeserializeElement(reader, serializeCollectionKey);
            // Checked after the base has read every child, so an empty list fails with a message
            // naming the runtime type, e.g. "ProtocolConfigElements must contain values".
            if (Count == 0)
            {
                throw new ConfigurationErrorsException(string.Format("{0} must contain values", this.GetType().Name));
            }
        }



	}

}
