/*
 * Holds the messaging groups as a basic map whose children are written as addressGroup elements
 * and keyed by their name. The typed indexers wrap the base collection calls, and CreateNewElement
 * supplies a MessagingGroupElement for each child the framework reads.
 */
using System;
using System.Configuration;
using System.Xml.Schema;

namespace RalmeNex.Configuration
{
	[ConfigurationCollection(typeof(MessagingGroupElement),CollectionType=ConfigurationElementCollectionType.BasicMap)]
	[Serializable]
	public class MessagingGroupElements : ConfigurationElementCollection
	{
		static ConfigurationPropertyCollection _props = new ConfigurationPropertyCollection();

		public MessagingGroupElements() : base() { }

		#region indexers...

		public MessagingGroupElement this[int idx]
		{
			get { return BaseGet(idx) as MessagingGroupElement; }
			set
			{
				// Replaces an existing entry at idx by removing it before inserting the new one
				// there; an idx equal to Count appends.
				if (idx < Count && BaseGet(idx) != null)
				{
					BaseRemoveAt(idx);
				}
        base.BaseAdd(idx, value);
			}
		}

		public new MessagingGroupElement this[string name]
		{
			get { return BaseGet(name) as MessagingGroupElement; }
			set 
			{
				// The key used is the new group's Name, not the indexer argument; assigning null
				// on an existing name removes the group.
				if(BaseGet(name) == null) //it doesn't already exist...
				{
          base.BaseAdd(value,false);
				}
				else //it already exists...
				{
          base.BaseRemove(name);
					if(value != null)
					{
            base.BaseAdd(value, false);
					}
				}
			}
		}

		#endregion indexers...

		protected override string ElementName { get { return "addressGroup"; } }
		public override ConfigurationElementCollectionType CollectionType { get { return ConfigurationElementCollectionType.BasicMap; } }

		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		protected override ConfigurationElement CreateNewElement() { return new MessagingGroupElement(); }

		protected override object GetElementKey(ConfigurationElement element)
		{
			MessagingGroupElement address = element as MessagingGroupElement;
			if (address != null)
			{
				return address.Name;
			}
			return null;
		}
	}
}
