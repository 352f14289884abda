/*
 * Configuration element for one named queue: a required name and message configuration collection,
 * plus an optional synchronous flag, description and queue type, all held in a static property
 * bag. The same values can be exchanged as XML through ReadXml and WriteXml. They can also pass
 * through binary serialization via GetObjectData and the protected constructor, which use matching
 * keys. An extra internal flag marks application queues and lives outside the property bag.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Configuration
{
    [Serializable]
    [XmlRoot(ElementName = "QueueConfig")]
    public class QueueConfigElement : ConfigurationElement, IXmlSerializable, ISerializable
    {
        private static ConfigurationProperty _name;
        private static ConfigurationProperty _msgConfigs;
        private static ConfigurationProperty _synchronous;
        private static ConfigurationProperty _description;
        private static ConfigurationProperty _queueType;
        private static ConfigurationPropertyCollection _props;
        /// <summary>
        /// Plain instance field rather than a configuration property, so neither the XML methods
        /// nor GetObjectData carry it, and a copy rebuilt through either starts false.
        /// </summary>
        private bool _isAppQ = false;

        /// <summary>
        /// Runs once per type; name and messageConfigs are required, synchronous defaults to false
        /// and the two strings default to empty.
        /// </summary>
        static QueueConfigElement()
        {
            _props = new ConfigurationPropertyCollection();
            _name = new ConfigurationProperty("name", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
            _msgConfigs = new ConfigurationProperty("messageConfigs", typeof(MessageConfigElements), null, ConfigurationPropertyOptions.IsRequired);
            _synchronous = new ConfigurationProperty("synchronous", typeof(bool), false, ConfigurationPropertyOptions.None);
            _description = new ConfigurationProperty("description", typeof(string), string.Empty, ConfigurationPropertyOptions.None);
            _queueType = new ConfigurationProperty("queueType", typeof(string), string.Empty, ConfigurationPropertyOptions.None);

            _props.Add(_name);
            _props.Add(_msgConfigs);
            _props.Add(_synchronous);
            _props.Add(_description);
            _props.Add(_queueType);

        }

        public QueueConfigElement() { }

        /// <summary>
        /// Reads the keys written by GetObjectData ("name", "sync", "desc", "qtype", "msgs"), so
        /// renaming one on either side breaks the other.
        /// </summary>
        protected QueueConfigElement(SerializationInfo info, StreamingContext context)
        {
            Name = info.GetString("name");
            Synchronous = info.GetBoolean("sync");
            Description = info.GetString("desc");
            QueueType = info.GetString("qtype");
            MessageConfigs = (MessageConfigElements)info.GetValue("msgs", typeof(MessageConfigElements));
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }

        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string)base[_name]; }
            set { base[_name] = value; }
        }

        [ConfigurationProperty("messageConfigs", IsRequired = true)]
        public MessageConfigElements MessageConfigs
        {
            get { return (MessageConfigElements)base[_msgConfigs]; }
            set { base[_msgConfigs] = value; }
        }

        [ConfigurationProperty("synchronous", IsRequired = false)]
        public bool Synchronous
        {
            get { return (bool)base[_synchronous]; }
            set { base[_synchronous] = value; }
        }

        [ConfigurationProperty("description", IsRequired = false)]
        public string Description
        {
            get { return (string)base[_description]; }
            set { base[_description] = value; }
        }

        [ConfigurationProperty("queueType", IsRequired = false)]
        public string QueueType
        {
            get { return (string)base[_queueType]; }
            set { base[_queueType] = value; }
        }

        internal bool IsApplicationQueue
        {
            get { return _isAppQ; }
            set { _isAppQ = value; }
        }



        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Name must come first; Synchronous, Description and QueueType are each optional, but when
        /// present they must follow in that order, since each is tested only once.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.ReadStartElement();  //Skip root element

            Name = reader.ReadElementString("Name");

            if (reader.Name == "Synchronous")
            {
                string syncString = reader.ReadElementString("Synchronous");
                bool syncVal = false;
                // An unparseable value such as "yes" leaves Synchronous unchanged, while "True" or
                // "false" in any letter case is accepted.
                if (Boolean.TryParse(syncString, out syncVal))
                {
                    Synchronous = syncVal;
                }
            }

            if (reader.Name == "Description")
            {
                Description = reader.ReadElementString("Description");
            }

            if (reader.Name == "QueueType")
            {
                QueueType = reader.ReadElementString("QueueType");
            }

            // Enters <MessageConfigs>. An empty container has no end element of its own to read.
            reader.MoveToContent();
            // Taken before ReadStartElement consumes the tag, because afterwards the reader can no
            // longer tell an empty container from a full one.
            bool emptyMsgs = reader.IsEmptyElement;
            reader.ReadStartElement();
            MessageConfigElement mce = null;
            // For an empty container the reader already sits on the root's end tag, so the loop
            // does not run; otherwise it reads each <MessageConfig>, keys it by MessageType and
            // stops at </MessageConfigs>.
            while ((reader.Name != "MessageConfigs") && (reader.NodeType != System.Xml.XmlNodeType.EndElement))
            {
                mce = new MessageConfigElement();
                mce.ReadXml(reader);
                MessageConfigs[mce.MessageType] = mce;
            }

            if (!emptyMsgs)
                reader.ReadEndElement();

            reader.ReadEndElement();  //End config root
        }

        /// <summary>
        /// Always writes all four simple elements, so the output fits ReadXml's optional checks,
        /// and Synchronous becomes "True" or "False", which TryParse reads back. An empty
        /// MessageConfigs collection ends as &lt;MessageConfigs /&gt;, the case ReadXml detects
        /// with IsEmptyElement.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteElementString("Name", Name);
            writer.WriteElementString("Synchronous", Synchronous.ToString());
            writer.WriteElementString("Description", Description);
            writer.WriteElementString("QueueType", QueueType);

            writer.WriteStartElement("MessageConfigs");
            foreach (MessageConfigElement mce in MessageConfigs)
            {
                writer.WriteStartElement("MessageConfig");
                mce.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Stores the message configs as one object of type MessageConfigElements under "msgs".
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("name", Name);
            info.AddValue("sync", Synchronous);
            info.AddValue("desc", Description);
            info.AddValue("qtype", QueueType);
            info.AddValue("msgs", MessageConfigs, typeof(MessageConfigElements));
        }

        #endregion
    }
}
