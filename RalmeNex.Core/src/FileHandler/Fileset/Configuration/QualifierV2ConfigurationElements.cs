using System;
using System.Configuration;

using log4net;

namespace RalmeNex.FileHandler.Fileset.Configuration
{
    /// <summary>
    /// QualifierV2ConfigurationElements
    /// </summary>
    [Serializable]
    [ConfigurationCollection(typeof(QualifierV2ConfigurationElement), AddItemName = "qualifier", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class QualifierV2ConfigurationElements : ConfigurationElementCollection
    {
        /// <summary>
        /// property collection used by config element
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        /// <summary>
        /// Static Constructor
        /// </summary>
        static QualifierV2ConfigurationElements()
        {
            // An empty property collection means the collection element itself takes no
            // attributes; only its "qualifier" children are read.
            _props = new ConfigurationPropertyCollection();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public QualifierV2ConfigurationElements()
            : base()
        {
        }

        /// <summary>
        /// Gets the type of ConfigurationElementCollection.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            // With BasicMap, child elements are added directly with no add, remove or clear tags,
            // and they must match ElementName.
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        /// <summary>
        /// Gets the name of the elements in the collection.
        /// </summary>
        protected override String ElementName
        {
            // Must match AddItemName in the ConfigurationCollection attribute, or child elements
            // in the config will not be recognized.
            get { return "qualifier"; }
        }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        /// <summary>
        /// Gets or sets the qualifier at the given index.
        /// </summary>
        /// <param name="index">index of the qualifier</param>
        /// <returns>the qualifier</returns>
        public QualifierV2ConfigurationElement this[Int32 index]
        {
            get { return base.BaseGet(index) as QualifierV2ConfigurationElement; }
            set
            {
                // Removing first and then inserting keeps the same index, so the indexer replaces
                // rather than shifts an existing item.
                if (index < Count && base.BaseGet(index) != null)
                {
                    base.BaseRemoveAt(index);
                }
                base.BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Gets or sets the qualifier with the given name.
        /// </summary>
        /// <param name="name">name of the qualifier</param>
        /// <returns>the qualifier</returns>
        public new QualifierV2ConfigurationElement this[String name]
        {
            get
            {
                return (QualifierV2ConfigurationElement)base.BaseGet(name);
            }
            set
            {
                // Assigning null for a missing name reaches BaseAdd with null, so a name that is
                // not yet present needs a non-null value.
                if (base.BaseGet(name) == null)
                {
                    // since this is a new element to add, we need to add it
                    base.BaseAdd(value, false);
                }
                else
                {
                    // An existing entry is always removed; assigning null deletes the qualifier
                    // for that name.
                    base.BaseRemove(name);
                    if (value != null)
                    {
                        base.BaseAdd(value, false);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new qualifier element.
        /// </summary>
        /// <returns>a new QualifierV2ConfigurationElement</returns>
        protected override ConfigurationElement CreateNewElement()
        {
            return new QualifierV2ConfigurationElement();
        }

        /// <summary>
        /// Gets the key of a qualifier element, which is its name.
        /// </summary>
        /// <param name="element">the qualifier element</param>
        /// <returns>the name of the element</returns>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            // The key is Name, so two qualifiers with the same name share one slot; a null name
            // gives a null key.
            return (element as QualifierV2ConfigurationElement).Name;
        }

        /// <summary>
        /// Adds a qualifier to the collection.
        /// </summary>
        /// <param name="element">the qualifier to add</param>
        public void Add(QualifierV2ConfigurationElement element)
        {
            // Adding an element whose name is already present goes through the base collection's
            // duplicate-key handling.
            base.BaseAdd(element);
        }
    }
}
