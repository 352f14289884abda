/*
 * Describes one message type's configuration: a required message type name and a required
 * collection of protocol references. It can be read from a .config section, from XML through
 * XmlSerializer, or from binary serialization. A name set through the MessageType property goes
 * through getMessageTypeVal, and the enum's own name is stored. The stored text is therefore a
 * declared name or "Undefined", and the parsed enum is cached in _messageTypeValue.
 * ReadXml/WriteXml and the serialization constructor/GetObjectData are matched pairs, and both
 * readers go through that setter.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;
using log4net;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using RalmeNex.Messaging;
namespace RalmeNex.Configuration
{
    [Serializable()]
    [XmlRoot(ElementName = "MessageConfig")]
    public class MessageConfigElement : ConfigurationElement, IXmlSerializable, ISerializable
    {
        private ILog _log = LogManager.GetLogger(typeof(MessageConfigElement));
        private static ConfigurationProperty _messageType;
        private static ConfigurationProperty _protocolRefs;
        private static ConfigurationPropertyCollection _props;
        /// <summary>
        /// Cache of the parsed type; Undefined doubles as "not parsed yet", which MessageTypeValue
        /// relies on.
        /// </summary>
        private MessageType _messageTypeValue = RalmeNex.Messaging.MessageType.Undefined;
        /// <summary>
        /// Builds the shared property list once per type; Properties hands this same instance to
        /// every element, so both attributes are required whenever a section is loaded.
        /// </summary>
        static MessageConfigElement()
        {
            _props = new ConfigurationPropertyCollection();
            _messageType = new ConfigurationProperty("messageType", typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            _protocolRefs = new ConfigurationProperty("protocolRefs", typeof(ProtocolRefConfigElements), null, ConfigurationPropertyOptions.IsRequired);
            _props.Add(_messageType);
            _props.Add(_protocolRefs);
        }
        public MessageConfigElement() { }
        /// <summary>
        /// Reads the keys written by GetObjectData; the message type passes through the setter, so
        /// an unknown name is logged and stored as "Undefined".
        /// </summary>
        protected MessageConfigElement(SerializationInfo info, StreamingContext context) {
            this.MessageType = info.GetString("msgtype");
            this.ProtocolRefs = (ProtocolRefConfigElements)info.GetValue("protocols", typeof(ProtocolRefConfigElements));
        }

        protected override ConfigurationPropertyCollection Properties {
            get {
                return _props;
            }
        }
        [ConfigurationProperty("messageType", IsRequired = true)]
        public string MessageType {
            get { return (string)base[_messageType]; }
            set {
                // Example: a name "Foo" that MessageType does not declare yields Undefined plus a
                // warning, so the stored attribute becomes "Undefined", not "Foo".
                _messageTypeValue = getMessageTypeVal(value);
                base[_messageType] = _messageTypeValue.ToString();
            }
        }
        /// <summary>
        /// Tries to return the internal MessageType value, but if it has 
        /// not been initialized retrieves it before returning.  This is 
        /// done for environments that seem to delay initialization.
        /// </summary>
        public MessageType MessageTypeValue {
            get {
                // Values loaded by the configuration system land in base[...] without passing the
                // setter, leaving the cache at Undefined; this re-parses them. A type that really
                // is Undefined is re-parsed on every read.
                if (_messageTypeValue == RalmeNex.Messaging.MessageType.Undefined) _messageTypeValue = getMessageTypeVal(MessageType);
                return _messageTypeValue;
            }
        }
        [ConfigurationProperty("protocolRefs", IsRequired = true)]
        public ProtocolRefConfigElements ProtocolRefs {
            get { return (ProtocolRefConfigElements)base[_protocolRefs]; }
            set { base[_protocolRefs] = value; }
        }

        #region IXmlSerializable
        public XmlSchema GetSchema() { return null; }
        #endregion
        #region Private members
        private MessageType getMessageTypeVal(string msgType) {
            // Enum.IsDefined with a string compares member names exactly, so only a name spelled
            // as declared, in the same case, reaches Parse; anything else, including a numeric
            // string, is logged and mapped to Undefined.
            if (Enum.IsDefined(typeof(MessageType), msgType)) {
                return (MessageType)Enum.Parse(typeof(MessageType), msgType, true);
            } else {
                _log.WarnFormat("Encountered an undefined message type in the messaging configuration: [{0}]; setting to Undefined.", msgType);
                return RalmeNex.Messaging.MessageType.Undefined;
            }
        }
        #endregion
        #region XML Serialization members
        public void ReadXml(XmlReader reader) {
            // Consumes the <MessageConfig> wrapper; the children must then appear as MessageType
            // followed by ProtocolRefs.
            reader.ReadStartElement();
            string msgType = reader.ReadElementString("MessageType");
            _messageTypeValue = getMessageTypeVal(msgType);
            this.MessageType = _messageTypeValue.ToString();
            reader.MoveToContent();
            // Must be captured before ReadStartElement: a self-closing <ProtocolRefs/> is consumed
            // whole and has no end tag, so the ReadEndElement below is skipped for it.
            bool emptyRefs = reader.IsEmptyElement;
            reader.ReadStartElement(); // <ProtocolRefs>
            ProtocolRefConfigElement prElem = null;
            // Each pass relies on ProtocolRefConfigElement.ReadXml moving the reader past one
            // child; the loop stops at the closing ProtocolRefs tag or any end element.
            while (reader.Name != "ProtocolRefs" && !(reader.NodeType == XmlNodeType.EndElement)) {
                prElem = new ProtocolRefConfigElement();
                prElem.ReadXml(reader);
                // Entries are stored under each reference's Protocol value.
                this.ProtocolRefs[prElem.Protocol] = prElem;
            }
            if (!emptyRefs) reader.ReadEndElement();
            reader.ReadEndElement();  // </MessageConfig>
        }
        public void WriteXml(XmlWriter writer) {
            // The outer <MessageConfig> element is not written here; the XmlSerializer caller
            // emits it, and ReadXml's first ReadStartElement expects it.
            writer.WriteElementString("MessageType", MessageType.ToString());
            writer.WriteStartElement("ProtocolRefs");
            foreach (ProtocolRefConfigElement pr in this.ProtocolRefs) {
                // Each reference is wrapped in its own <ProtocolRef> element around the content
                // the reference writes.
                writer.WriteStartElement("ProtocolRef");
                pr.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();   // </ProtocolRefs>
        }
        #endregion
        #region Serialization members
        public void GetObjectData(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            // Key names must match the serialization constructor: "msgtype" holds the stored
            // string, "protocols" the whole collection.
            info.AddValue("msgtype", MessageType);
            info.AddValue("protocols", ProtocolRefs, typeof(ProtocolRefConfigElements));
        }
        #endregion
    }
}
