/*
 * Configuration collection of qualifier elements, each keyed by its Name and read as repeated
 * "qualifier" children in BasicMap form. When configuration is parsed, the base class calls
 * CreateNewElement for each child and files it under GetElementKey. Callers can read or replace
 * entries by position or by name through the two indexers. The class is marked obsolete in favour
 * of the V2 collection.
 */
using System;
using System.Configuration;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    /// <summary>
    /// This class is a collection of distinct qualifier config elements.
    /// </summary>
    [Serializable()]
    [ConfigurationCollection(typeof(QualifierConfigurationElement), AddItemName = "qualifier", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    [Obsolete("Use " + nameof(QualifierV2ConfigurationElements) + " instead.")]
    public class QualifierConfigurationElements : ConfigurationElementCollection
    {
        /// <summary>
        /// One empty property collection is shared by every instance, so the collection itself
        /// declares no attributes, only child elements.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        static QualifierConfigurationElements()
        {
            _props = new ConfigurationPropertyCollection();
        }

        public QualifierConfigurationElements() { }

        /// <summary>
        /// This matches the ConfigurationCollection attribute; BasicMap reads children by
        /// ElementName rather than through add, remove and clear directives.
        /// </summary>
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
                return "qualifier";
            }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        /// <summary>
        /// Retrieves a <code>QualifierConfigurationElement</code> by index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public QualifierConfigurationElement this[int index]
        {
            get
            {
                return (QualifierConfigurationElement)BaseGet(index);
            }
            // Any element already at the index is removed first, so the new value takes its place
            // instead of pushing the others down.
            set
            {
                if (index < Count && BaseGet(index) != null)
                { BaseRemoveAt(index); }

                BaseAdd(index, value);
            }
        }

        public QualifierConfigurationElement this[string name]
        {
            get
            {
                return (QualifierConfigurationElement)BaseGet(name);
            }
            // The added element is keyed by its own Name, not by name: assigning an element named
            // "b" to this["a"] removes "a" and adds "b". Assigning null to an existing name just
            // removes it.
            set
            {
                if (BaseGet(name) == null)
                { BaseAdd(value, false); }
                else
                {
                    BaseRemove(name);

                    if (value != null)
                    { BaseAdd(value, false); }
                }
            }
        }

        protected override System.Configuration.ConfigurationElement CreateNewElement()
        {
            return new QualifierConfigurationElement();
        }

        protected override object GetElementKey(System.Configuration.ConfigurationElement element)
        {
            // An element that is not a QualifierConfigurationElement makes the cast yield null and
            // throws here.
            return (element as QualifierConfigurationElement).Name;
        }

        /// <summary>
        /// Adds the specified <code>QualifierConfigurationElement</code> to the collection.  The name of
        /// the element is its key.
        /// </summary>
        /// <param name="element"></param>
        public void Add(QualifierConfigurationElement element)
        {
            BaseAdd(element);
        }
    }
}
