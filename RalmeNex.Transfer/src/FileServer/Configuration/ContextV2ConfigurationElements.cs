/*
 * Holds a listener's context elements as a BasicMap collection of <context> children, keyed by
 * ContextV2ConfigurationElement.Key. The single-argument BaseAdd refuses a key that matches an
 * existing one ignoring case. GetContext and GetDefaultContext scan the elements in order and
 * match Key exactly.
 */
using System;
using System.Configuration;
using System.Linq;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable]
    [ConfigurationCollection(typeof(ContextV2ConfigurationElement), AddItemName = "context",
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class ContextV2ConfigurationElements : ConfigurationElementCollection
    {
        /// <summary>
        /// Left empty because the collection element has no attributes of its own.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;
        static ContextV2ConfigurationElements()
        {
            _props = new ConfigurationPropertyCollection();
        }
        public ContextV2ConfigurationElements()
        {
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }
        protected override string ElementName
        {
            get { return "context"; }
        }
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        /// <summary>
        /// Setting an index first removes the element already there, if any, then inserts the new
        /// one at that position through the base indexed overload.
        /// </summary>
        public new ContextV2ConfigurationElement this[int index]
        {
            get { return (ContextV2ConfigurationElement)base.BaseGet(index); }
            set
            {
                if (index < Count && base.BaseGet(index) != null)
                {
                    base.BaseRemoveAt(index);
                }
                base.BaseAdd(index, value);
            }
        }
        /// <summary>
        /// Setting by key adds the element when the key is absent. When the key is present, it
        /// removes the old element and adds the new one only if it is non-null, so assigning null
        /// deletes the entry. Both adds use the two-argument base overload rather than the BaseAdd
        /// override below, so the case-insensitive check does not run on this path.
        /// </summary>
        public new ContextV2ConfigurationElement this[string name]
        {
            get { return (ContextV2ConfigurationElement)base.BaseGet(name); }
            set
            {
                if (base.BaseGet(name) == null)
                {
                    base.BaseAdd(value, false);
                }
                else
                {
                    base.BaseRemove(name);
                    if (value != null)
                    {
                        base.BaseAdd(value, false);
                    }
                }
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ContextV2ConfigurationElement();
        }
        /// <summary>
        /// The map key is Key, not Name, so the string indexer and base lookups by name go through
        /// Key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ContextV2ConfigurationElement)element).Key;
        }
        /// <summary>
        /// Example: with a context keyed "Orders" present, adding one keyed "orders" throws
        /// ConfigurationErrorsException naming the key. An exact repeat is also refused by
        /// base.BaseAdd, since throwIfExists is true. Elements that are not
        /// ContextV2ConfigurationElement skip the loop.
        /// </summary>
        protected override void BaseAdd(ConfigurationElement element)
        {
            object[] keys = this.BaseGetAllKeys();
            if (keys != null)
            {
                var pp = element as ContextV2ConfigurationElement;
                string ppKey = null;
                if (pp != null)
                {
                    foreach (object key in keys)
                    {
                        ppKey = key as string;
                        if (ppKey.Equals(pp.Key, StringComparison.OrdinalIgnoreCase))
                            throw new ConfigurationErrorsException(string.Format("duplicate entry found with key [{0}]",
                                pp.Key));
                    }

                }
            }
            base.BaseAdd(element, true);
        }
        /// <summary>
        /// Returns the context keyed "*", or null when none is configured.
        /// </summary>
        public ContextV2ConfigurationElement GetDefaultContext()
        {
            return this.GetContext(ContextV2ConfigurationElement.DefaultKey);
        }
        /// <summary>
        /// Walks indices 0 to Count-1 and returns the first element whose Key equals key by
        /// ordinal, case-sensitive comparison, or null if none matches. A null key matches nothing.
        /// For example, GetContext("ORDERS") misses a context keyed "orders", even though BaseAdd
        /// would treat those two keys as the same.
        /// </summary>
        public ContextV2ConfigurationElement GetContext(string key)
        {
            var eles = from i in Enumerable.Range(0, this.Count)
                       select (ContextV2ConfigurationElement)this.BaseGet(i);
            foreach (ContextV2ConfigurationElement ele in eles)
            {
                if (ele.Key.Equals(key))
                    return ele;
            }
            return null;
        }
        /// <summary>
        /// Always false, so the indexer setters and BaseAdd are not refused as read-only on a
        /// loaded collection.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
