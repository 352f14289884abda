/*
 * Holds the resolver entries of a configuration section as a basic map, where each child is
 * written as a resolver element and keyed by its name attribute. CreateNewElement creates the
 * entries and GetElementKey keys them. After the framework reads the collection,
 * DeserializeElement checks that it is not empty and picks the default resolver exposed by
 * Default.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Schema;

namespace RalmeNex.Configuration
{
	[ConfigurationCollection(typeof(AddressResolverConfigElement),CollectionType=ConfigurationElementCollectionType.BasicMap)]
	[Serializable]
	public class AddressResolverConfigElements : ConfigurationElementCollection
	{
		/// <summary>
		/// Static, so the default is shared by every instance; it is reset on each load.
		/// </summary>
		static AddressResolverConfigElement _default = null;
		static ConfigurationPropertyCollection _props = new ConfigurationPropertyCollection();

		public AddressResolverConfigElements() : base() { }

		#region indexers...

		public AddressResolverConfigElement this[int idx]
		{
			get { return BaseGet(idx) as AddressResolverConfigElement; }
			set
			{
				// Replaces in place: with three entries, setting index 1 removes the entry there
				// and inserts the new one at 1; an index equal to Count simply appends.
				if (idx < Count && BaseGet(idx) != null)
				{
					BaseRemoveAt(idx);
				}
				BaseAdd(idx, value);
			}
		}

		public new AddressResolverConfigElement this[string name]
		{
			get { return BaseGet(name) as AddressResolverConfigElement; }
			set
			{
				// The stored key is the new element's own Name from GetElementKey, not the name
				// argument; assigning null to an existing name removes that entry.
				if (BaseGet(name) == null) //it doesn't already exist...
				{
					BaseAdd(value, false);
				}
				else //it already exists...
				{
					BaseRemove(name);
					if (value != null)
					{
						BaseAdd(value, false);
					}
				}
			}
		}

		#endregion indexers...

		public AddressResolverConfigElement Default { get { return _default; } }

		protected override string ElementName { get { return "resolver"; } }
		public override ConfigurationElementCollectionType CollectionType { get { return ConfigurationElementCollectionType.BasicMap; } }

		protected override ConfigurationPropertyCollection Properties { get { return _props; } }

		protected override ConfigurationElement CreateNewElement() { return new AddressResolverConfigElement(); }

		protected override object GetElementKey(ConfigurationElement element)
		{
			AddressResolverConfigElement resolver = element as AddressResolverConfigElement;
			if (resolver != null)
			{
				// Entries of any other type get a null key.
				return resolver.Name;
			}
			return null;
		}

		protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
		{
			base.DeserializeElement(reader, serializeCollectionKey);

      if(this.Count == 0)
      {
        throw new ConfigurationErrorsException(string.Format("{0} must contain values", this.GetType().Name));
			}

			// A single entry becomes the default whatever its isDefault attribute says, and its
			// flag is set to true to match.
			if (this.Count == 1)
			{
				this[0].IsDefault = true;
				_default = this[0];
			}
			else
			{
				_default = null;
				// With several entries, Default stays null if none is marked; with three entries
				// and only the second marked, Default is the second, and two marked entries raise
				// an error.
				foreach (AddressResolverConfigElement address in this)
				{
					if (address.IsDefault)
					{
						// The field is cleared before this loop, so only defaults in this load
						// count here.
						if (_default != null) throw new ConfigurationErrorsException("There can be only one default address resolver.");
						_default = address;
					}
				}
			}
		}
	}
}
