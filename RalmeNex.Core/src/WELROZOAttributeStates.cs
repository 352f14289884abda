/*
 * Holds attribute states in a dictionary whose keys ignore case under the invariant culture, and
 * keeps a count of dirty members so IsDirty is answered without scanning. Every insertion path
 * subscribes the collection to the member's four events and counts the member if it is already
 * dirty; Remove unsubscribes and uncounts. Member events are forwarded to the collection's own
 * subscribers, and PropertyChanged for IsDirty fires only when the count moves between zero and
 * non-zero. Commit, Discard and ForceDirty only fan out to members, whose events then come back
 * through the handlers to adjust the count.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Reflection;
using System.ComponentModel;
using RalmeNex.Diagnostics.Timing;

namespace RalmeNex
{
    [XmlSchemaProvider("GetSchema")]
    [Serializable()]
    public class WELROZOAttributeStates : Dictionary<string, WELROZOAttributeState>, IJSDState, ISerializable, IXmlSerializable, INotifyPropertyChanged, IComparable, IComparable<WELROZOAttributeStates>
    {
        /// <summary>
        /// Number of dirty members. It changes on events whose IsDirtyChanged is set, on every
        /// commit, and when a dirty member is added or removed.
        /// </summary>
        int _dirtyCnt = 0;

        /// <summary>
        /// Keys compare ignoring case, so 'Qty' and 'QTY' are one entry, while a state's own Equals
        /// compares names with case.
        /// </summary>
        public WELROZOAttributeStates()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Restores entries through Dictionary's serialization constructor. It attaches no member
        /// handlers and leaves _dirtyCnt at zero, and the events themselves are not serialized.
        /// </summary>
        protected WELROZOAttributeStates(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        } 

        #region IJSDState Members

        /// <summary>
        /// Each dirty member raises AttributeCommitted, which brings _dirtyCnt down through
        /// attr_AttributeCommitted; clean members do nothing.
        /// </summary>
        public void Commit()
        {
            using (TimingScope.Create(String.Format("{0}.Commit()", this.GetType().Name)))
            {
                foreach (KeyValuePair<string, WELROZOAttributeState> pair in this)
                {
                    pair.Value.Commit();
                }
            }
        }
        /// <summary>
        /// Each dirty member turns clean and raises AttributeClean with IsDirtyChanged set, so the
        /// count falls by one per dirty member.
        /// </summary>
        public void Discard()
        {
            foreach (KeyValuePair<string, WELROZOAttributeState> pair in this)
            {
                pair.Value.Discard();
            }
        }
        /// <summary>
        /// Each clean member raises AttributeDirty with IsDirtyChanged set, so the count rises by
        /// one for each member that was clean.
        /// </summary>
        public void ForceDirty()
        {
            foreach (KeyValuePair<string, WELROZOAttributeState> pair in this)
            {
                pair.Value.ForceDirty();
            }
        }
        public bool IsDirty
        {
            get
            {
                return (_dirtyCnt > 0);
            }
        }
        #endregion

        #region events
        [field: NonSerialized]
        public event AttributeDirtyHandler AttributeDirty;
        [field: NonSerialized]
        public event AttributeCleanHandler AttributeClean;
        [field: NonSerialized]
        public event AttributeNotChangedHandler AttributeNotChanged;
        [field: NonSerialized]
        public event AttributeCommittedHandler AttributeCommitted;
        #endregion

        #region protected methods
        /// <summary>
        /// Each raiser forwards a member event with this collection as sender, and does nothing
        /// when there are no subscribers or e is null.
        /// </summary>
        protected virtual void OnAttributeDirty(AttributeStateChangeEventArgs e)
        {
            if (AttributeDirty != null && e != null)
            {
                AttributeDirty(this, e);
            }
        }
        protected virtual void OnAttributeClean(AttributeStateChangeEventArgs e)
        {
            if (AttributeClean != null && e != null)
            {
                AttributeClean(this, e);
            }
        }
        protected virtual void OnAttributeNotChanged(AttributeStateChangeEventArgs e)
        {
            if (AttributeNotChanged != null && e != null)
            {
                AttributeNotChanged(this, e);
            }
        }
        protected virtual void OnAttributeCommitted(AttributeCommittedEventArgs e)
        {
            if (AttributeCommitted != null && e != null)
            {
                using (TimingScope.Create(String.Format("WELROZOAttributeStates.OnAttributeCommitted({0}) to [{1}] listeners.", e.PropertyName, AttributeCommitted.GetInvocationList().Length)))
                {
                    AttributeCommitted(this, e);
                }
            }
        }
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// The handlers read IsDirty before adjusting the count, forward the event, and raise
        /// PropertyChanged('IsDirty') only on a crossing: a count going from 1 to 0 notifies, while
        /// 2 to 1 does not. Only events with IsDirtyChanged set move the count, since a dirty
        /// member changing its pending value reports false.
        /// </summary>
        private void attr_AttributeClean(object sender, AttributeStateChangeEventArgs e)
        {
            bool wasDirty = this.IsDirty;
            if (e.IsDirtyChanged) _dirtyCnt--;
            OnAttributeClean(e);
            if (wasDirty != this.IsDirty) OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
        }
        private void attr_AttributeDirty(object sender, AttributeStateChangeEventArgs e)
        {
            bool wasDirty = this.IsDirty;
            if (e.IsDirtyChanged) _dirtyCnt++;
            OnAttributeDirty(e);
            if (wasDirty != this.IsDirty) OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
        }
        private void attr_AttributeNotChanged(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeNotChanged(e);
        }
        /// <summary>
        /// Decrements without checking, because a member raises AttributeCommitted only when it was
        /// dirty.
        /// </summary>
        private void attr_AttributeCommitted(object sender, AttributeCommittedEventArgs e)
        {
            bool wasDirty = this.IsDirty;
            _dirtyCnt--;
            OnAttributeCommitted(e);
            if (wasDirty != this.IsDirty) OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
        }
        #endregion

        #region public methods

        /// <summary>
        /// Returns the WELROZOAttributeState itemfor the specified key.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public new WELROZOAttributeState this[string index]
        {
            // A missing key surfaces as AttributesException carrying the key in its message, with
            // the KeyNotFoundException as its inner exception.
            get
            {
                try
                {
                    return base[index];
                }
                catch (KeyNotFoundException knfe)
                {
                    throw new AttributesException(String.Format(Resources.ERR_ATTR_MISSING, index), knfe);
                }
            }
            // Uses base.Add, so assigning to a key that already exists throws ArgumentException
            // before anything is counted or subscribed. Replacing an entry takes Remove and then
            // set.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                if ((value as WELROZOAttributeState) == null)
                {
                    throw new ArgumentException(String.Format(Resources.ERR_WRONG_ARG_TYPE, "WELROZOAttributeState", value.GetType().Name));
                }

                base.Add(index, value);
                if (value.IsDirty) _dirtyCnt++;
                value.AttributeDirty += new AttributeDirtyHandler(attr_AttributeDirty);
                value.AttributeClean += new AttributeCleanHandler(attr_AttributeClean);
                value.AttributeNotChanged += new AttributeNotChangedHandler(attr_AttributeNotChanged);
                value.AttributeCommitted += new AttributeCommittedHandler(attr_AttributeCommitted);
            }
        }

        /// <summary>
        /// Keys the entry by the state's own Name.
        /// </summary>
        public void Add(WELROZOAttributeState value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            Add(value.Name, value);
        }
        /// <summary>
        /// Wraps the value in a new clean state named attrName. Overload resolution picks
        /// Add(string, WELROZOAttributeState) for the inner call, so the state is subscribed like
        /// any other entry. A blank name throws ArgumentNullException from the state's constructor.
        /// </summary>
        public void Add(string attrName, object attrValue)
        {
            Add(attrName, new WELROZOAttributeState(attrName, attrValue));
        }
        public void Add(string attrName, object attrValue, bool allowAuditing)
        {
            Add(attrName, new WELROZOAttributeState(attrName, attrValue, allowAuditing));
        }
        /// <summary>
        /// The key need not match the state's Name, and GetElement searches by Name rather than
        /// key. A duplicate key throws from base.Add before the count or handlers change, so a
        /// failed add leaves the collection as it was.
        /// </summary>
        public new void Add(string key, WELROZOAttributeState attributeState)
        {
            if (attributeState == null)
            {
                throw new ArgumentNullException("attributeState");
            }

            if ((attributeState as WELROZOAttributeState) == null)
            {
                throw new ArgumentException(String.Format(Resources.ERR_WRONG_ARG_TYPE, "WELROZOAttributeState", attributeState.GetType().Name));
            }

            base.Add(key, attributeState);
            if (attributeState.IsDirty) _dirtyCnt++;
            attributeState.AttributeDirty += new AttributeDirtyHandler(attr_AttributeDirty);
            attributeState.AttributeClean += new AttributeCleanHandler(attr_AttributeClean);
            attributeState.AttributeNotChanged += new AttributeNotChangedHandler(attr_AttributeNotChanged);
            attributeState.AttributeCommitted += new AttributeCommittedHandler(attr_AttributeCommitted);
        }

        /// <summary>
        /// Unsubscribing with fresh delegates works because delegate removal matches by target and
        /// method. The count is adjusted before the entry leaves, and PropertyChanged fires if the
        /// last dirty member went. A missing key returns false and raises nothing.
        /// </summary>
        public new bool Remove(string key)
        {
            WELROZOAttributeState attr = null;
            if (base.TryGetValue(key, out attr))
            {
                attr.AttributeDirty -= new AttributeDirtyHandler(attr_AttributeDirty);
                attr.AttributeClean -= new AttributeCleanHandler(attr_AttributeClean);
                attr.AttributeNotChanged -= new AttributeNotChangedHandler(attr_AttributeNotChanged);
                attr.AttributeCommitted -= new AttributeCommittedHandler(attr_AttributeCommitted);
                bool wasDirty = this.IsDirty;
                if (attr.IsDirty) _dirtyCnt--;
                bool removed = base.Remove(key);
                if (wasDirty != this.IsDirty) OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
                return removed;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the WELROZOAttributeState object FOR THE FIRST attribute whose name matches what is passed, or null if no match is found
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public WELROZOAttributeState GetElement(string name, StringComparison comparison)
        {
            // Scans all values in dictionary enumeration order and compares each state's Name, not
            // the key, under the given StringComparison, so the cost grows with the number of
            // entries.
            foreach (WELROZOAttributeState attr in this.Values)
            {
                if (String.Compare(attr.Name, name, comparison) == 0)
                    return attr;
            }
            return null;
        }


        #endregion


        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// An empty element is just consumed. Otherwise each child is read as a whole Attribute
        /// into a fresh state. Only names already present are taken in, replacing the entry through
        /// Remove and Add so the count and handlers follow; other names are read and dropped.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement();
                // The loop relies on each attr.ReadXml consuming exactly one child element, so the
                // reader reaches the parent's end tag.
                while (!(reader.NodeType == XmlNodeType.EndElement))
                {
                    WELROZOAttributeState attr = new WELROZOAttributeState();
                    attr.ReadXml(reader);
                    if (ContainsKey(attr.Name))
                    {
                        Remove(attr.Name);
                        Add(attr);
                    }
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.ReadStartElement();
            }
        }

        /// <summary>
        /// Wraps the members in its own Attributes element, each written by the member's WriteXml.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Attributes"); // <Attributes>

            foreach (WELROZOAttributeState attr in this.Values)
            {
                attr.WriteXml(writer);
            }

            writer.WriteEndElement(); // </Attributes>
        }

        /// <summary>
        /// Uses the same schema lookup as the member type and returns the complex type named after
        /// this class; a null schemaSet throws ArgumentNullException.
        /// </summary>
        public static XmlSchemaComplexType GetSchema(XmlSchemaSet schemaSet)
        {
            if (schemaSet == null) throw new ArgumentNullException("schemaSet");
            Type me = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
            XmlSchema schema = RalmeNex.Utilities.SchemaHelpers.GetSchema(me.Assembly, Constants.FrameworkCoreNS + ".Core.xsd", ref schemaSet);
            XmlSchemaComplexType myschema = RalmeNex.Utilities.SchemaHelpers.GetComplexType(schema, me.Name);
            schemaSet.Add(schema);

            return myschema;
        }

        #endregion

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #region IComparable<WELROZOAttributeStates> Members

        /// <summary>
        /// A null argument returns 1, so this collection sorts after it.
        /// </summary>
        public int CompareTo(WELROZOAttributeStates obj)
        {
            if (obj != null)
            {
                return OnCompareTo(obj);
            }
            else
            {
                return 1;
            }
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Null or any other type returns 1 instead of throwing.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj != null && obj is WELROZOAttributeStates)
            {
                WELROZOAttributeStates attributeStates = obj as WELROZOAttributeStates;
                return OnCompareTo(attributeStates);
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Returns 0, so all collections compare equal unless a subclass overrides this.
        /// </summary>
        public virtual int OnCompareTo(WELROZOAttributeStates attributeStates)
        {
            return 0;
        }

        #endregion
    }
}
