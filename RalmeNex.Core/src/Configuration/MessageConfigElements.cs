using System;
using System.Configuration;
using System.Runtime.Serialization;
using System.Xml;
using RalmeNex.Messaging;

namespace RalmeNex.Configuration
{
    /// <summary>
    /// Collection of message configs keyed by the message type name.
    /// </summary>
    [Serializable()]
    [ConfigurationCollection(typeof(MessageConfigElement),
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class MessageConfigElements : ConfigurationElementCollection, ISerializable
    {
        private static ConfigurationPropertyCollection _props;
        static MessageConfigElements() {
            _props = new ConfigurationPropertyCollection();
        }
        public MessageConfigElements() { }
        /// <summary>
        /// Rebuilds items in the saved order from keys "msg-0" to "msg-(n-1)".
        /// </summary>
        protected MessageConfigElements(SerializationInfo info,
                    System.Runtime.Serialization.StreamingContext context) {
            int msgCnt = info.GetInt32("msgcnt");
            for (int i = 0; i < msgCnt; i++) {
                this[i] = (MessageConfigElement)info.GetValue(String.Format("msg-{0}", i), typeof(MessageConfigElement));
            }
        }
        public MessageConfigElement this[int idx] {
            get { return (MessageConfigElement)BaseGet(idx); }
            set {
                if (idx < Count && BaseGet(idx) != null) {
                    BaseRemoveAt(idx);
                }
                BaseAdd(idx, value);
            }
        }

        /// <summary>
        /// Returns a message config element by type name.
        /// </summary>
        /// <remarks>
        /// The indexer for the class normally specifies the key attribute,
        /// but what we had was a second attribute that called a "type" and
        /// that was the hook on which we wanted to search.
        /// </remarks>
        /// <param name="type">Type name of message.</param>
        /// <returns></returns>
        public MessageConfigElement this[string type] {
            // Lookup is a linear, case-insensitive scan over MessageType, independent of the
            // stored key.
            get {
                foreach (MessageConfigElement msgConf in this) {
                    if (msgConf.MessageType.Equals(type, StringComparison.OrdinalIgnoreCase)) return msgConf;
                }
                return null;
            }
            // The existing element is found case-insensitively and removed by its stored key;
            // if none is found, the value is added.
            set {
                MessageConfigElement existing = this[type];
                if (existing == null) {
                    BaseAdd(value, false);
                }
                else {
                    BaseRemove(GetElementKey(existing));
                    if (value != null) BaseAdd(value, false);
                }
            }
        }
        /// <summary>
        /// Returns a MESSAGE CONFIG element by messaging type.
        /// </summary>
        /// <param name="messageType">Messaging type.</param>
        /// <returns></returns>
        public MessageConfigElement this[MessageType messageType] {
            // Uses the enum's name. For example, an Undefined value matches elements whose type
            // failed to parse.
            get { return this[messageType.ToString()]; }
        }

        protected override string ElementName {
            get { return "message"; }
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
            return new MessageConfigElement();
        }
        /// <summary>
        /// The key is the canonical type name, so two elements resolving to the same type collide.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element) {
            MessageConfigElement e = element as MessageConfigElement;
            if (e != null) {
                return e.MessageType.ToString();
            }
            return null;
        }
        /// <summary>
        /// An empty message list in the config file is rejected once the base parse is done.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey) {
            base.DeserializeElement(reader, serializeCollectionKey);
            if (this.Count == 0) {
                throw new ConfigurationErrorsException(String.Format("{0} must contain values", this.GetType().Name));
            }
        }
        #region Serialization members
        /// <summary>
        /// Keys and count must match the deserializing constructor.
        /// </summary>
        public void GetObjectData(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            info.AddValue("msgcnt", Count);
            int idx = 0;
            foreach (MessageConfigElement msgConf in this) {
                info.AddValue(String.Format("msg-{0}", idx++), msgConf, typeof(MessageConfigElement));
            }
        }
        #endregion
    }
}
