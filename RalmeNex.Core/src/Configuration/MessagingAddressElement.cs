/*
 * Defines named messaging addresses and the keyed collection that holds them, usable from a
 * .config section, from XmlSerializer and from binary serialization. Each MessagingAddressElement
 * pairs a required name with a required address string. MessagingAddressElements is a basic map of
 * "address" child elements keyed by Name, and it rejects a section with no entries. For binary
 * serialization it flattens itself into a count plus one numbered entry per element, which its
 * serialization constructor reads back in the same order.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
namespace RalmeNex.Configuration
{
    [Serializable()]
    [XmlRoot(ElementName = "MessagingAddress")]
    public class MessagingAddressElement : ConfigurationElement, IXmlSerializable, ISerializable
    {
        private static ConfigurationProperty _name;
        private static ConfigurationProperty _address;
        private static ConfigurationPropertyCollection _props;

        static MessagingAddressElement() {
            _props = new ConfigurationPropertyCollection();
            // Both attributes default to empty strings but are marked required, so a configured
            // address element lacking either one fails to load.
            _name = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
            _address = new ConfigurationProperty("address", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
            _props.Add(_name);
            _props.Add(_address);
        }
        public MessagingAddressElement() { }
        /// <summary>
        /// Reads the two keys written by GetObjectData, "name" and "addr".
        /// </summary>
        protected MessagingAddressElement(SerializationInfo info, StreamingContext context) {
            this.Name = info.GetString("name");
            this.Address = info.GetString("addr");
        }
        protected override ConfigurationPropertyCollection Properties {
            get {
                return _props;
            }
        }
        /// <summary>
        /// Unique name of resolved address.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name {
            get { return (string)base[_name]; }
            set { base[_name] = value; }
        }
        /// <summary>
        /// Address meaning depends on type of resolver
        /// used to process request.  Each 
        /// implementation of <see cref="RalmeNex.Messaging.IAddressResolver"/>
        /// determines its own semantics.
        /// </summary>
        [ConfigurationProperty("address", IsRequired = true)]
        public string Address {
            get { return (string)base[_address]; }
            set { base[_address] = value; }
        }

        #region Serialization members
        public XmlSchema GetSchema() { return null; }
        /// <summary>
        /// Expects the wrapper element, then &lt;Name&gt; and &lt;Address&gt; in exactly that
        /// order, since ReadElementString fails on any other element name; the last call consumes
        /// the closing wrapper tag.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            reader.ReadStartElement();
            this.Name = reader.ReadElementString("Name");
            this.Address = reader.ReadElementString("Address");
            reader.ReadEndElement();
        }
        /// <summary>
        /// Writes only the two children; the surrounding element is left to the caller, matching
        /// the wrapper that ReadXml consumes.
        /// </summary>
        public void WriteXml(XmlWriter writer) {
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("Address", this.Address);
        }
        /// <summary>
        /// Serialization support.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        public void GetObjectData(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            info.AddValue("name", Name);
            info.AddValue("addr", Address);
        }
        #endregion
    }
    /// <summary>
    /// Element order is kept by index, while string lookups use each element's Name as the key.
    /// </summary>
    [Serializable()]
    [ConfigurationCollection(typeof(MessagingAddressElement),
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class MessagingAddressElements : ConfigurationElementCollection, ISerializable
    {
        private static ConfigurationPropertyCollection _props;
        static MessagingAddressElements() {
            _props = new ConfigurationPropertyCollection();
        }

        public MessagingAddressElements() { }
        protected MessagingAddressElements(SerializationInfo info,
                    System.Runtime.Serialization.StreamingContext context) {
            // Entries were written as "mae-0" through "mae-(n-1)"; assigning through the int
            // indexer with i equal to the current count appends each one in that order.
            int hlElemCnt = info.GetInt32("maecnt");
            for (int i = 0; i < hlElemCnt; i++) {
                this[i] = (MessagingAddressElement)info.GetValue(String.Format("mae-{0}", i), typeof(MessagingAddressElement));
            }
        }

        public MessagingAddressElement this[int idx] {
            get { return (MessagingAddressElement)BaseGet(idx); }
            set {
                // Replaces in place: the old element is removed and the new one inserted at the
                // same index; idx equal to Count appends instead. Example: with 3 entries, this[1]
                // = x removes entry 1 and inserts x at position 1, keeping the count at 3.
                if (idx < Count && BaseGet(idx) != null) {
                    BaseRemoveAt(idx);
                }
                BaseAdd(idx, value);
            }
        }
        /// <summary>
        /// Hides the base string indexer so lookups return the typed element, keyed by Name.
        /// </summary>
        public new MessagingAddressElement this[string name] {
            get { return (MessagingAddressElement)BaseGet(name); }
            set {
                // The added element is keyed by its own Name, not by the name argument: this["a"]
                // = an element named "b" removes "a" and adds "b". Assigning null where "a" exists
                // removes it without adding anything.
                if (BaseGet(name) == null) {
                    BaseAdd(value, false);
                }
                else {
                    BaseRemove(name);
                    if (value != null) BaseAdd(value, false);
                }
            }
        }
        protected override string ElementName {
            get { return "address"; }
        }
        protected override ConfigurationPropertyCollection Properties {
            get {
                return _props;
            }
        }
        public override ConfigurationElementCollectionType CollectionType {
            get {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }
        protected override ConfigurationElement CreateNewElement() {
            return new MessagingAddressElement();
        }
        /// <summary>
        /// Name is the map key behind BaseGet, BaseRemove and duplicate detection; any other
        /// element type yields a null key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element) {
            MessagingAddressElement e = element as MessagingAddressElement;
            if (e != null) {
                return e.Name;
            }
            return null;
        }
        /// <summary>
        /// After the base class reads the children, an &lt;addresses&gt; section with no entries is
        /// rejected with ConfigurationErrorsException.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey) {
            base.DeserializeElement(reader, serializeCollectionKey);
            if (this.Count == 0) {
                throw new ConfigurationErrorsException(String.Format("{0} must contain values", this.GetType().Name));
            }
        }
        #region Serialization members
        /// <summary>
        /// The count is stored first so the constructor knows how many numbered "mae-" entries to
        /// read; numbering follows enumeration order.
        /// </summary>
        public void GetObjectData(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            info.AddValue("maecnt", Count);
            int idx = 0;
            foreach (MessagingAddressElement hlElem in this) {
                info.AddValue(String.Format("mae-{0}", idx++), hlElem, typeof(MessagingAddressElement));
            }
        }
        #endregion
    }
}
