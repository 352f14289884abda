/*
 * Collects address-ref entries under a parent element as a basic map keyed by each entry's name.
 * It also carries its own optional resolver attribute at the collection level, so unlike the other
 * collections here its Properties collection is not empty: the static constructor registers that
 * attribute. Runtime serialization carries only the resolver value, through GetObjectData and the
 * protected constructor.
 */
using System;
using System.Text;
using System.Configuration;
using System.Runtime.Serialization;
using System.Xml.Schema;
using RalmeNex.Diagnostics;

namespace RalmeNex.Configuration
{
	[ConfigurationCollection(typeof(MessagingAddressRefElement),CollectionType=ConfigurationElementCollectionType.BasicMap)]
	[Serializable]
	public class MessagingAddressRefElements : ConfigurationElementCollection, ISerializable
	{
		static ConfigurationPropertyCollection _props = new ConfigurationPropertyCollection();
		/// <summary>
		/// Defaults to null rather than string.Empty, so ResolverRef returns null when the
		/// attribute is absent.
		/// </summary>
		static ConfigurationProperty _resolverRef = new ConfigurationProperty("resolver", typeof(string), null, ConfigurationPropertyOptions.None);

		static MessagingAddressRefElements()
		{
			_props.Add(_resolverRef);
		}

		public MessagingAddressRefElements() : base() { }

		protected MessagingAddressRefElements(SerializationInfo info, StreamingContext context)
		{
			// Reads the single key GetObjectData writes; no entries are restored from the
			// serialization info.
			this.ResolverRef = info.GetString("resolverref");
		}

		#region Element properties...

		[ConfigurationProperty("resolver", IsRequired = false)]
		public string ResolverRef
		{
			get { return (string)this[_resolverRef]; }
			set { this[_resolverRef] = value; }
		}

		#endregion Element properties...

		#region indexers...

		public MessagingAddressRefElement this[int idx]
		{
			get { return BaseGet(idx) as MessagingAddressRefElement; }
			set
			{
				// Replaces an occupied slot by removing it before inserting at the same index; an
				// index equal to Count appends instead.
				if (idx < Count && BaseGet(idx) != null)
				{
					BaseRemoveAt(idx);
				}

        base.BaseAdd(idx, value);
			}
		}

		public new MessagingAddressRefElement this[string name]
		{
			get { return BaseGet(name) as MessagingAddressRefElement; }
			set
			{
				// The key comes from the assigned element's own Name through GetElementKey;
				// setting null on an existing name just removes that entry.
				if (BaseGet(name) == null) //it doesn't already exist...
				{
          base.BaseAdd(value, false);
				}
				else //it already exists...
				{
          base.BaseRemove(name);
					if (value != null)
					{
            base.BaseAdd(value, false);
					}
				}
			}
		}
		#endregion indexers...

		protected override string ElementName { get { return "address-ref"; } }
		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		public override ConfigurationElementCollectionType CollectionType { get { return ConfigurationElementCollectionType.BasicMap; } }

		protected override ConfigurationElement CreateNewElement() { return new MessagingAddressRefElement(); }

		/// <summary>
		/// Returns null as the key for elements of any other type.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			MessagingAddressRefElement address = element as MessagingAddressRefElement;
			if (address != null)
			{
				return address.Name;
			}
			return null;
		}


		#region ISerializable Members...

		/// <summary>
		/// Only the collection-level resolver value goes into the info, under resolverref.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("resolverref", this.ResolverRef);
		}
		#endregion ISerializable Members...
	}
}
