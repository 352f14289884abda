/*
 * Holds puller elements as a BasicMap collection of <puller> children keyed by each element's
 * Name. CreateNewElement builds a PullerV2ConfigurationElement for every child, and the two
 * indexers replace or add entries through BaseAdd.
 */
using System;
using System.Configuration;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable]
    [ConfigurationCollection(typeof(PusherConfigurationElement), AddItemName = "puller",
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class PullerV2ConfigurationElements : ConfigurationElementCollection
    {
        /// <summary>
        /// Left empty because the collection element has no attributes of its own.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;
        static PullerV2ConfigurationElements()
        {
            _props = new ConfigurationPropertyCollection();
        }
        public PullerV2ConfigurationElements()
        {
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }
        protected override string ElementName
        {
            get
            {
                return "puller";
            }
        }
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        /// <summary>
        /// Setting an index removes any element already at that position, then inserts the new one
        /// there.
        /// </summary>
        public new PullerV2ConfigurationElement this[int index]
        {
            get
            {
                return (PullerV2ConfigurationElement)base.BaseGet(index);
            }
            set
            {
                if (index < Count && base.BaseGet(index) != null)
                {
                    base.BaseRemoveAt(index);
                }
                this.BaseAdd(index, value);
            }
        }
        /// <summary>
        /// Setting by name adds the element when the name is absent. When the name is present, it
        /// removes the old entry and re-adds only a non-null value, so assigning null deletes the
        /// puller.
        /// </summary>
        public new PullerV2ConfigurationElement this[string name]
        {
            get
            {
                return (PullerV2ConfigurationElement)base.BaseGet(name);
            }
            set
            {
                if (base.BaseGet(name) == null)
                {
                    this.BaseAdd(value, false);
                }
                else
                {
                    base.BaseRemove(name);
                    if (value != null)
                    {
                        this.BaseAdd(value, false);
                    }
                }
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new PullerV2ConfigurationElement();
        }
        /// <summary>
        /// Uses Name, declared on the base element type, as the map key, so the string indexer
        /// looks pullers up by it.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((PullerV2ConfigurationElement)element).Name;
        }

        /// <summary>
        /// Always false, so the indexer setters are not refused as read-only on a loaded
        /// collection.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
