/*
 * Holds the set of system modes from configuration as a basic map of systemMode elements keyed by
 * name, and rejects a configuration where the set is empty. Code can also add, replace and remove
 * modes through Add, Remove and three indexers, which find elements by position, by name ignoring
 * case, or by mode value. For serialization, GetObjectData writes a count followed by each element
 * under an indexed key, and the protected constructor reads them back through Add.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;
using System.Xml;

namespace RalmeNex.Configuration
{
    [Serializable()]
    [ConfigurationCollection(typeof(SystemModeConfigurationElement), CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class SystemModeConfigurationElements : ConfigurationElementCollection, ISerializable
    {
        #region --- members ---

        private static ConfigurationPropertyCollection _props;

        #endregion  --- members ---

        static SystemModeConfigurationElements()
        {
            _props = new ConfigurationPropertyCollection();
        }

        public SystemModeConfigurationElements() : base()
        {
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected SystemModeConfigurationElements(SerializationInfo info, StreamingContext context)
        {
            // Reads the entries smce0 through smce(count-1). Each goes through Add, so two names
            // that differ only in case make deserialization throw.
            int itemCount = info.GetInt32("smce-count");
            for (int i = 0; i < itemCount; i++)
            {
                SystemModeConfigurationElement item = (SystemModeConfigurationElement)info.GetValue(string.Format("smce{0}", i), typeof(SystemModeConfigurationElement));
                this.Add(item);
            }
        }

        /// <summary>
        /// The setter first removes any element at idx, then inserts the value at that position.
        /// </summary>
        public SystemModeConfigurationElement this[int idx]
        {
            get
            {
                return (SystemModeConfigurationElement)BaseGet(idx);
            }
            set
            {

                if (idx < Count && BaseGet(idx) != null)
                {
                    BaseRemoveAt(idx);
                }
                BaseAdd(idx, value);
            }
        }

        /// <summary>
        /// Looks the name up ignoring case, so a mode named Live is refused when live already
        /// exists. The refusal throws InvalidOperationException.
        /// </summary>
        public void Add(SystemModeConfigurationElement mode)
        {
            SystemModeConfigurationElement existing = this[mode.Name];
            if (existing == null)
            {
                base.BaseAdd(mode);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Mode named [{0}] already exists.", mode.Name));
            }
        }

        /// <summary>
        /// Removes only the first element whose name matches exactly, case included, unlike the
        /// lookups. A name that is not found does nothing.
        /// </summary>
        public void Remove(SystemModeConfigurationElement mode)
        {
            int retVal = -1;
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].Name.Equals(mode.Name))
                {
                    retVal = i;
                    break;
                }
            }
            if (retVal >= 0)
                base.BaseRemoveAt(retVal);
        }

        /// <summary>
        /// The getter and the setter both match the name ignoring case.
        /// </summary>
        public new SystemModeConfigurationElement this[string name]
        {
            get
            {
                foreach (SystemModeConfigurationElement element in this)
                {
                    if (element.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return element;
                }
                return null;
            }
            // If no element matches, value is added. Otherwise the match is removed by its key and
            // value is added in its place, so assigning null just removes. The added element is
            // keyed by its own Name, not by the name argument.
            set
            {
                SystemModeConfigurationElement existing = this[name];
                if (existing == null)
                    base.BaseAdd(value, false);
                else
                {
                    base.BaseRemove(GetElementKey(existing));
                    if (value != null)
                        base.BaseAdd(value, false);
                }
            }
        }

        /// <summary>
        /// Returns the first element with this mode value, or null if there is none. Several
        /// elements may share a mode.
        /// </summary>
        public SystemModeConfigurationElement this[SystemConfigurationMode mode]
        {
            get
            {
                foreach (SystemModeConfigurationElement element in this)
                {
                    if (element.ModeType == mode)
                        return element;
                }
                return null;
            }
        }

        protected override string ElementName
        {
            get
            {
                return "systemMode";
            }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new SystemModeConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            SystemModeConfigurationElement smElement = element as SystemModeConfigurationElement;
            if (smElement != null)
            {
                return smElement.Name.ToString();
            }

            return null;
        }

        /// <summary>
        /// The check runs after the base has read the child elements, so a collection element with
        /// no systemMode children fails the load with ConfigurationErrorsException.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            base.DeserializeElement(reader, serializeCollectionKey);
            if (Count == 0)
            {
                throw new ConfigurationErrorsException(string.Format("{0} must contain values", GetType().Name));
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("smce-count", Count);
            for (int i = 0; i < Count; i++)
            {
                info.AddValue(string.Format("smce{0}", i), this[i]);
            }
        }
    }
}
