/*
 * Holds a keyed list of "group-ref" child elements, keyed by each element's Name, plus an optional
 * "resolver" attribute on the collection itself. It supports .config loading and binary
 * serialization. The serialization constructor restores the resolver name first, then appends the
 * numbered entries written by GetObjectData. DeserializeElement is not overridden, so a collection
 * with no group-ref children loads without error.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Configuration
{
    [Serializable()]
    [ConfigurationCollection(typeof(MessagingGroupRefElement),
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class MessagingGroupRefElements : ConfigurationElementCollection, ISerializable
    {
        private static ConfigurationPropertyCollection _props;
        private static ConfigurationProperty _resolverRef;

        static MessagingGroupRefElements()
        {
            _props = new ConfigurationPropertyCollection();
            // Optional with a null default, so ResolverRef is null when the attribute is absent.
            _resolverRef = new ConfigurationProperty("resolver", typeof(string), null, ConfigurationPropertyOptions.None);
            _props.Add(_resolverRef);
        }
        public MessagingGroupRefElements() { }
        protected MessagingGroupRefElements(SerializationInfo info,
                    System.Runtime.Serialization.StreamingContext context) {
            this.ResolverRef = info.GetString("resolverref");
            int grpRefCnt = info.GetInt32("msggrprefcnt");
            for (int i = 0; i < grpRefCnt; i++) {
                // Index i equals the current count on each pass, so every entry is appended in the
                // order it was written.
                this[i] = (MessagingGroupRefElement)info.GetValue(String.Format("mgre-{0}", i), typeof(MessagingGroupRefElement));
            }
        }

        [ConfigurationProperty("resolver", IsRequired = false)]
        public string ResolverRef {
            get { return (string)base[_resolverRef]; }
            set { base[_resolverRef] = value; }
        }
        public MessagingGroupRefElement this[int idx] {
            get { return (MessagingGroupRefElement)BaseGet(idx); }
            set {
                // Replaces the element at idx by removing it and inserting at the same position;
                // idx equal to Count appends.
                if (idx < Count && BaseGet(idx) != null) {
                    BaseRemoveAt(idx);
                }
                BaseAdd(idx, value);
            }
        }
        public new MessagingGroupRefElement this[string name] {
            get { return (MessagingGroupRefElement)BaseGet(name); }
            // The added element is keyed by its own Name, so the name argument only selects what
            // is removed; assigning null to an existing name deletes it.
            set {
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
            get { return "group-ref"; }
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
            return new MessagingGroupRefElement();
        }
        /// <summary>
        /// Name is the key that the string indexer and duplicate detection go through; other
        /// element types yield a null key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element) {
            MessagingGroupRefElement e = element as MessagingGroupRefElement;
            if (e != null) {
                return e.Name;
            }
            return null;
        }

        #region Serialization members
        public void GetObjectData(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            // Key names must match the serialization constructor exactly; the count precedes the
            // entries "mgre-0" onward, which follow enumeration order.
            info.AddValue("resolverref", this.ResolverRef);
            info.AddValue("msggrprefcnt", Count);
            int idx = 0;
            foreach (MessagingGroupRefElement grpRef in this) {
                info.AddValue(String.Format("mgre-{0}", idx++), grpRef, typeof(MessagingGroupRefElement));
            }
        }
        #endregion
    }
}
