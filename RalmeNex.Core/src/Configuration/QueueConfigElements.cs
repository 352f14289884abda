/*
 * BasicMap collection of QueueConfigElement entries written as <queue> children and keyed by queue
 * Name, settable by position or by name. Setting a name that exists replaces its entry, and
 * setting it to null removes it.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Configuration;

namespace RalmeNex.Configuration
{
	[Serializable]
	[ConfigurationCollection(typeof(QueueConfigElement), CollectionType=ConfigurationElementCollectionType.BasicMap)]
	public class QueueConfigElements : ConfigurationElementCollection
	{
		/// <summary>
		/// Empty shared property set, so the collection element declares no attributes of its own.
		/// </summary>
		private static ConfigurationPropertyCollection _props;

		static QueueConfigElements()
		{
			_props = new ConfigurationPropertyCollection();
		}

		public QueueConfigElements(){}

		public QueueConfigElement this[int idx]
		{
			get { return (QueueConfigElement)BaseGet(idx); }
			set 
			{
				// BaseGet(int) throws when idx is out of range, so it is asked only below Count;
				// idx equal to Count appends.
				if (idx < Count && BaseGet(idx) != null)
				{
					BaseRemoveAt(idx);
				}
				// Inserting at idx after the removal keeps the replacement at the same position.
				BaseAdd(idx, value);
			}
		}

		public new QueueConfigElement this[string qname]
		{
			get { return (QueueConfigElement)BaseGet(qname); }
			set 
			{
				if (BaseGet(qname) == null)
				{
					BaseAdd(value, false);
				}
				else 
				{
					BaseRemove(qname);
					if (value != null)
					{
						BaseAdd(value, false);
					}
				}
			}
		}

		protected override string ElementName
		{
			get { return "queue"; }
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
			return new QueueConfigElement();
		}

		/// <summary>
		/// Name is the map key that the string indexer uses.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			QueueConfigElement qce = element as QueueConfigElement;
			if (qce != null)
			{
				return qce.Name;
			}
			else return null;
		}
		
		/// <summary>
		/// Only defers to the base reader, so unlike the protocol collections an empty queue list
		/// is accepted.
		/// </summary>
		protected override void DeserializeElement(System.Xml.XmlReader reader, bool serializeCollectionKey)
		{
			base.DeserializeElement (reader, serializeCollectionKey);
		}

	}

}
