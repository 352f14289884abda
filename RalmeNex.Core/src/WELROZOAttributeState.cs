/*
 * Tracks one named value through edits. The original stays until Commit, while a changed value is
 * held apart and flagged dirty, and the value before the latest change is kept as PreviousValue.
 * Each assignment through Value calls exactly one of the AttributeDirty, AttributeClean or
 * AttributeNotChanged raisers. Commit, Discard and ForceDirty raise their events only when they
 * flip the dirty flag, and a containing collection uses the IsDirtyChanged flag in those events to
 * count dirty members. Equality and hashing go by type and Name alone, not by value. The state
 * round-trips through XML with one element per field, and each value carries its runtime type name
 * in a type attribute.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;
using RalmeNex.Diagnostics.Timing;

namespace RalmeNex
{
    /// <summary>
    /// XmlSerializer asks the static GetSchema(XmlSchemaSet) for this type's schema.
    /// </summary>
    [XmlSchemaProvider("GetSchema")]
    [Serializable()]
    public class WELROZOAttributeState : IJSDAttribute, IJSDState, IEquatable<WELROZOAttributeState>, IXmlSerializable, IComparable, IComparable<WELROZOAttributeState>, IFormattable
    {
        #region private variables
        private string _name;
        /// <summary>
        /// _OrigValue is the committed value. _NewValue holds the pending value, which counts only
        /// while _IsDirty is set and is reset to null whenever the state turns clean.
        /// </summary>
        private object _OrigValue;
        /// <summary>
        /// _PreviousValue is the value that stood before the latest change. It equals _OrigValue
        /// after construction, Commit, Discard and a return to the original value.
        /// </summary>
        private object _PreviousValue;
        private object _NewValue = null;
        private bool _IsDirty = false;
        private bool _IsAuditable = false;
        #endregion

        #region constructors
        /// <summary>
        /// Leaves an empty name, so it is only useful right before ReadXml fills every field; the
        /// public constructors reject such a name.
        /// </summary>
        internal WELROZOAttributeState()
        {
            _name = String.Empty;
            _IsDirty = false;
            _OrigValue = null;
            _PreviousValue = null;
            _NewValue = null;
            _IsAuditable = false;
        }

        /// <summary>
        /// Creates a WELROZOAttributeState object from an existing object.  This allows modification
        /// attribute values passed into the constructor without affecting the originals.  To modify
        /// the originals pass the values into the constructor, and then update the attribute value
        /// using the object's value property.  Call the commit method to reset the object to look
        /// like a new clean value.
        /// </summary>
        /// <param name="name">the object's name</param>
        /// <param name="originalvalue">the original value of the object</param>
        public WELROZOAttributeState(string name, object originalvalue)
            : this(name, originalvalue, false)
        {
        }

        /// <summary>
        /// Starts clean, with PreviousValue equal to the original. A null, empty or whitespace-only
        /// name throws ArgumentNullException, so every state built here has a Name to hash and key
        /// by.
        /// </summary>
        public WELROZOAttributeState(string name, object originalvalue, bool allowAuditing)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(name.Trim()))
            {
                throw new ArgumentNullException("name");
            }
            _name = name;
            _OrigValue = originalvalue;
            _PreviousValue = _OrigValue;
            _IsAuditable = allowAuditing;
        }
        #endregion

        #region public properties       
        public string Name
        {
            get
            {
                return _name;
            }
        }
        /// <summary>
        /// Reads _NewValue while dirty and _OrigValue otherwise, so a pending null value reads as
        /// null rather than falling back to the original.
        /// </summary>
        public object Value
        {
            get
            {
                if (_IsDirty)
                {
                    return _NewValue;
                }
                else
                {
                    return _OrigValue;
                }
            }

            // Compares the incoming value with what Value currently returns through Equals, so a
            // boxed int 5 and a long 5 count as different. Example with original 5: setting 7 goes
            // dirty (old 5, new 7, IsDirtyChanged true); setting 9 stays dirty (old 7, new 9,
            // IsDirtyChanged false); setting 5 goes clean (old 9, new 5, IsDirtyChanged true);
            // setting 5 again raises AttributeNotChanged.
            set
            {
                using (TimingScope.Create(String.Format("set_WELROZOAttributeState.Value({0})", this.Name)))
                {
                    // wasdirty is read before any field changes, so each event can report whether
                    // this assignment flipped the dirty flag.
                    bool wasdirty = _IsDirty;
                    // True only when the value differs from the current Value; null equals null.
                    if ((this.Value == null && value != null) || (this.Value != null && !this.Value.Equals(value)))
                    {
                        // Matching the original, even after several dirty steps, returns the state
                        // to clean instead of storing the original as a pending value.
                        if (((_OrigValue == null) && (value == null)) || (_OrigValue != null && _OrigValue.Equals(value)))
                        {
                            // the object has been changed to the original value -- the object is no longer dirty
                            _IsDirty = false; // reset the dirty flag
                            object oldVal = _NewValue;
                            _NewValue = null; // delete the new value

                            // set the previous value
                            _PreviousValue = _OrigValue;
                            OnAttributeClean(new AttributeStateChangeEventArgs(_name, oldVal, _OrigValue, (wasdirty != _IsDirty)));
                        }
                        else	// the new value is different from the NewValue
                        {
                            object oldvalue = null;
                            if (wasdirty)
                            {
                                oldvalue = _NewValue;
                            }
                            else
                            {
                                oldvalue = _PreviousValue;
                            }
                            // set the new value
                            _PreviousValue = wasdirty ? _NewValue : _OrigValue;
                            _NewValue = value;
                            _IsDirty = true;
                            OnAttributeDirty(new AttributeStateChangeEventArgs(_name, oldvalue, _NewValue, wasdirty != _IsDirty));
                        }
                    }
                    else
                    {
                        // No state changes here; the event passes _NewValue, which is null
                        // whenever the state is clean.
                        OnAttributeNotChanged(new AttributeStateChangeEventArgs(_name, _PreviousValue, _NewValue, false));
                    }
                }
            }
        }
        public bool IsDirty
        {
            get
            {
                return _IsDirty;
            }
        }
        public bool IsAuditable
        {
            get
            {
                return _IsAuditable;
            }
        }
        public object OriginalValue
        {
            get
            {
                return _OrigValue;
            }
        }
        public object PreviousValue
        {
            get
            {
                return _PreviousValue;
            }
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Each raiser does nothing when there are no subscribers or e is null, and wraps the
        /// handler calls in a TimingScope labelled with this Name.
        /// </summary>
        protected virtual void OnAttributeDirty(AttributeStateChangeEventArgs e)
        {
            if (AttributeDirty != null && e != null)
            {
                using (TimingScope.Create(String.Format("WELROZOAttributeState.OnAttributeDirty({0})", this.Name)))
                {
                    AttributeDirty(this, e);
                }
            }
        }
        protected virtual void OnAttributeClean(AttributeStateChangeEventArgs e)
        {
            if (AttributeClean != null && e != null)
            {
                using (TimingScope.Create(String.Format("WELROZOAttributeState.OnAttributeClean({0})", this.Name)))
                {
                    AttributeClean(this, e);
                }
            }
        }
        protected virtual void OnAttributeNotChanged(AttributeStateChangeEventArgs e)
        {
            if (AttributeNotChanged != null && e != null)
            {
                using (TimingScope.Create(String.Format("WELROZOAttributeState.OnAttributeNotChanged({0})", this.Name)))
                {
                    AttributeNotChanged(this, e);
                }
            }
        }
        protected virtual void OnAttributeCommitted(AttributeCommittedEventArgs e)
        {
            if (AttributeCommitted != null && e != null)
            {
                // The label also reports how many handlers are attached, read from the invocation
                // list.
                using (TimingScope.Create(String.Format("WELROZOAttributeState.OnAttributeCommitted({0}) to [{1}] listeners.", this.Name, AttributeCommitted.GetInvocationList().Length)))
                {
                    AttributeCommitted(this, e);
                }
            }
        }
        #endregion

        #region events
        public event AttributeDirtyHandler AttributeDirty;
        public event AttributeCleanHandler AttributeClean;
        public event AttributeNotChangedHandler AttributeNotChanged;
        public event AttributeCommittedHandler AttributeCommitted;
        #endregion

        #region public methods
        /// <summary>
        /// Hashes by Name only, consistent with Equals, so changing the value never moves a state
        /// within a hashed collection. The name comparison here is case-sensitive.
        /// </summary>
        public override int GetHashCode()
        {
            return _name.GetHashCode();
        }

        /// <summary>
        /// Uses ReferenceEquals for the null check so the operator does not call itself. A null on
        /// the left equals only another null.
        /// </summary>
        public static bool operator ==(WELROZOAttributeState a, WELROZOAttributeState b)
        {
            if (object.ReferenceEquals(a, null)) return object.ReferenceEquals(b, null);
            else return a.Equals(b);
        }

        public static bool operator !=(WELROZOAttributeState a, WELROZOAttributeState b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WELROZOAttributeState);
        }

        #region IEquatable<WELROZOAttributeState> Members

        /// <summary>
        /// Two states are equal when they have the same runtime type and the same Name by ordinal
        /// comparison. Values are ignored, so two states named 'Qty' holding 3 and 8 are equal. The
        /// null test goes through operator ==, which stops at its reference check.
        /// </summary>
        public bool Equals(WELROZOAttributeState other)
        {
            return (other == null) ? false : ((this.GetType().Equals(other.GetType())) && (Name == other.Name));
        }

        #endregion

        /// <summary>
        /// Makes the pending value the new original and clears the dirty flag. A clean state raises
        /// nothing, which lets a listening collection decrement its dirty count on every
        /// AttributeCommitted it receives.
        /// </summary>
        public void Commit()
        {
            if (_IsDirty)
            {
                _OrigValue = _NewValue;
                _PreviousValue = _OrigValue;
                _NewValue = null;
                _IsDirty = false;
                OnAttributeCommitted(new AttributeCommittedEventArgs(_name));
            }
        }
        /// <summary>
        /// Drops the pending value and goes back to the original. The event reports the old
        /// PreviousValue as its old value, not the pending value, and always marks the dirty flag
        /// as changed.
        /// </summary>
        public void Discard()
        {
            if (_IsDirty)
            {
                object oprev = _PreviousValue;
                _NewValue = null;
                _PreviousValue = _OrigValue;
                _IsDirty = false;
                OnAttributeClean(new AttributeStateChangeEventArgs(_name, oprev, _OrigValue, true));
            }
        }
        /// <summary>
        /// Marks a clean state dirty without changing what Value returns, by copying the original
        /// into _NewValue. Afterwards, assigning the original raises AttributeNotChanged and the
        /// state stays dirty, since the setter compares with Value first. Commit, Discard, or a
        /// change away and back clears it.
        /// </summary>
        public void ForceDirty()
        {
            if (!_IsDirty)
            {
                _IsDirty = true;
                _NewValue = _OrigValue;
                OnAttributeDirty(new AttributeStateChangeEventArgs(this.Name, _OrigValue, _NewValue, true));
            }
        }
        #endregion

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Reads the child elements in exactly the order WriteXml writes them: Name, IsDirty,
        /// OriginalValue, PreviousValue, NewValue, IsAuditable. Fields are set directly, so no
        /// events are raised.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.ReadStartElement("Attribute");

            _name = reader.ReadElementContentAsString();
            _IsDirty = reader.ReadElementContentAsBoolean();
            _OrigValue = readObject(reader);
            _PreviousValue = readObject(reader);
            _NewValue = readObject(reader);
            _IsAuditable = reader.ReadElementContentAsBoolean();

            reader.ReadEndElement(); // </Attribute>
        }

        /// <summary>
        /// Dispatches on the type attribute of the current element, which holds the full type name
        /// written by writeObject. A type equal to Constants.SerializedNullRef consumes the element
        /// and yields null. String matches by prefix and is read as text before any type lookup.
        /// </summary>
        private object readObject(XmlReader reader)
        {
            string type = reader.GetAttribute("type");
            if (type.Equals(Constants.SerializedNullRef))
            {
                reader.ReadStartElement();
                return null;
            }
            else if (type.StartsWith("System.String"))
            {
                return reader.ReadElementContentAsString();
            }
            else
            {
                // Other names must resolve in this assembly or the core library, or
                // resolveValueType throws XmlException.
                Type valType = resolveValueType(type);
                if (valType.IsEnum)
                {
                    // Enums are parsed from their member name as written by ToString, and Guid
                    // from its text form.
                    return Enum.Parse(valType, reader.ReadElementContentAsString());
                }
                else if (type.StartsWith("System.Guid"))
                {
                    return new Guid(reader.ReadElementContentAsString());
                }
                else if (type.StartsWith("System.Char"))
                {
                    // Text that is not exactly one character gives the character with code zero.
                    char result;
                    if (!Char.TryParse(reader.ReadElementContentAsString(), out result))
                    {
                        result = (char)0;
                    }
                    return result;
                }
                else if (typeof(IXmlSerializable).IsAssignableFrom(valType) && !valType.IsAbstract)
                {
                    // Needs a public parameterless constructor; the instance reads its own
                    // content, and then one end tag is consumed.
                    object value = Activator.CreateInstance(valType);
                    ((IXmlSerializable)value).ReadXml(reader);
                    reader.ReadEndElement();
                    return value;
                }
                else if (Type.GetTypeCode(valType) != TypeCode.Object || valType == typeof(DateTimeOffset) || valType == typeof(TimeSpan))
                {
                    string content = reader.ReadElementContentAsString();
                    if (valType == typeof(TimeSpan))
                    {
                        // XmlConvert.ToTimeSpan expects the xs:duration form, for example PT1H30M
                        // for ninety minutes.
                        return XmlConvert.ToTimeSpan(content);
                    }
                    // Calls the type's public static Parse(string, IFormatProvider) with the
                    // invariant culture, or else Parse(string), through reflection, so only
                    // types that have one can be read back.
                    MethodInfo parse = valType.GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(string), typeof(IFormatProvider) }, null);
                    if (parse != null)
                    {
                        return parse.Invoke(null, new object[] { content, CultureInfo.InvariantCulture });
                    }
                    // Fallback for types whose Parse takes only the string; a type with neither
                    // overload makes InvokeMember throw MissingMethodException.
                    return valType.InvokeMember("Parse", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { content });
                }
                else
                {
                    throw new XmlException(String.Format("Unsupported value type '{0}'.", type));
                }
            }
        }

        /// <summary>
        /// Looks first in this assembly, then in the assembly that defines object; a name from any
        /// other assembly is rejected with XmlException.
        /// </summary>
        private static Type resolveValueType(string typeName)
        {
            Type valType = typeof(WELROZOAttributeState).Assembly.GetType(typeName, false) ?? typeof(object).Assembly.GetType(typeName, false);
            if (valType == null)
            {
                throw new XmlException(String.Format("Unsupported value type '{0}'.", typeName));
            }
            return valType;
        }

        /// <summary>
        /// Writes one Attribute element with a child per field, in the order ReadXml expects; each
        /// value child gets a type attribute from writeObject.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Attribute"); // <Attribute>

            writer.WriteStartElement("Name"); // <Name>
            writer.WriteValue(_name);
            writer.WriteEndElement(); // </Name>

            writer.WriteStartElement("IsDirty"); // <IsDirty>
            writer.WriteValue(_IsDirty);
            writer.WriteEndElement(); // </IsDirty>

            writer.WriteStartElement("OriginalValue"); // <OriginalValue>
            writeObject(writer, _OrigValue);
            writer.WriteEndElement(); // </OriginalValue>

            writer.WriteStartElement("PreviousValue"); // <PreviousValue>
            writeObject(writer, _PreviousValue);
            writer.WriteEndElement(); // </PreviousValue>

            writer.WriteStartElement("NewValue"); // <NewValue>
            writeObject(writer, _NewValue);
            writer.WriteEndElement(); // </NewValue>

            writer.WriteStartElement("IsAuditable"); // <IsAuditable>
            writeObject(writer, _IsAuditable);
            writer.WriteEndElement(); // </IsAuditable>

            writer.WriteEndElement(); // </Attribute>

        }

        /// <summary>
        /// Writes the type attribute first because an XmlWriter accepts attributes only before
        /// element content. Null writes just the marker attribute and leaves the element empty.
        /// </summary>
        private void writeObject(XmlWriter writer, object value)
        {
            writer.WriteAttributeString("type", value == null ? Constants.SerializedNullRef : value.GetType().FullName);

            if (value == null)
            {
                // do nothing
            }
            else if (value is IXmlSerializable)
            {
                ((IXmlSerializable)value).WriteXml(writer);
            }
            else if (value.GetType().IsEnum || value.GetType().FullName == "System.Guid" || value.GetType().FullName == "System.Char")
            {
                // Enum, Guid and Char are written as ToString text, so readObject can parse them
                // back by name or text.
                writer.WriteValue(value.ToString());
            }
            else
            {
                // Everything else goes to XmlWriter.WriteValue, which writes typed values in XML
                // Schema form, such as true or false for bool.
                writer.WriteValue(value);
            }
        }

        #endregion

        /// <summary>
        /// XmlSerializer calls this through the XmlSchemaProvider attribute. It loads the Core.xsd
        /// schema under Constants.FrameworkCoreNS from this assembly via SchemaHelpers, adds it to
        /// schemaSet and returns the complex type named after this class. A null schemaSet throws
        /// ArgumentNullException.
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

        /// <summary>
        /// When called on a WELROZOAttributeState [string] object, returns a string representation of the value of the object.
        /// The only reason this exists is as an adapter so that code can be written to handle missing WELROZOAttributeState objects.
        /// Having this function allows the Attributes class to return a null WELROZOAttributeState object, and the code can simply be
        /// called as follows:  WELROZOAttributeState.NormalizeStringValue(myAttributes["AttrName"])
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        public static string NormalizeStringValue(WELROZOAttributeState attr)
        {
            // ReferenceEquals skips the overloaded operator. A missing state or a null value gives
            // null; anything else gives Convert.ToString of the value, so 42 gives '42'.
            return (object.ReferenceEquals(attr, null) || attr.Value == null ? null : Convert.ToString(attr.Value));
        }

        #region IComparable Members

        /// <summary>
        /// Anything that is not a WELROZOAttributeState becomes null and so throws
        /// ArgumentException below.
        /// </summary>
        public int CompareTo(object obj)
        {
            WELROZOAttributeState attr = obj as WELROZOAttributeState;
            return CompareTo(attr);
        }

        #endregion

        #region IComparable<WELROZOAttributeState> Members

        /// <summary>
        /// Only states with the same Name and the same runtime value type can be compared;
        /// otherwise ArgumentException is thrown. Example: 'Qty' with 3 against 'Qty' with 8
        /// returns a negative number, while 'Qty' with 3 against 'Qty' with 3L throws.
        /// </summary>
        public int CompareTo(WELROZOAttributeState obj)
        {
            if (obj != null)
            {
                if (
                    (this.Name.CompareTo(obj.Name) == 0) &&
                    (this.Value.GetType().Equals(obj.Value.GetType()))
                    )
                {
                    return OnCompareTo(obj);
                }
                else
                {
                    throw new ArgumentException(Resources.ERR_MISMATCH_JSDATTRIBUTESTATE);
                }
            }
            else
            {
                throw new ArgumentException(Resources.ERR_NOT_JSDATTRIBUTESTATE);
            }
        }

        /// <summary>
        /// Casts the current value to IComparable, so a value without that interface throws
        /// InvalidCastException. Subclasses may override this to compare differently.
        /// </summary>
        public virtual int OnCompareTo(WELROZOAttributeState attributeState)
        {
            return ((IComparable)this.Value).CompareTo(attributeState.Value);
        }

        /// <summary>
        /// Pairs the original value with the current one, showing null as empty. Example: Name
        /// 'Qty', original 5, pending 7 gives 'Qty f[5] t[7]'. A clean state shows the same value
        /// twice.
        /// </summary>
        public string GetAuditEntry()
        {
            return string.Format("{0} f[{1}] t[{2}]", this.Name, (this.OriginalValue == null ? String.Empty : this.OriginalValue.ToString()), (this.Value == null ? String.Empty : this.Value.ToString()));
        }
        #endregion


        /// <summary>
        /// Formats with the current culture.
        /// </summary>
        public string ToString(string format)
        {
            return this.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Only the first letter of format chooses the branch, ignoring case; a null or empty
        /// format means G.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (String.IsNullOrEmpty(format)) format = "G";
            if (formatProvider == null) formatProvider = CultureInfo.CurrentCulture;

            string f = format.ToUpperInvariant().Substring(0, 1);

            switch (f)
            {
                // P pads the value text: 'P,8,0' turns 42 into '00000042', and 'P,-6' gives '42'
                // followed by four spaces. An unparsable width counts as 0, so no padding is
                // added, and a missing pad character means a space.
                case "P":
                    string[] strVals = format.Split(',');
                    int len = 0;
                    char padChar = ' ';

                    if (strVals.Length > 1)
                    {
                        string strLen = strVals[1];
                        int.TryParse(strLen, out len);

                        if (strVals.Length > 2)
                        {
                            string strChar = strVals[2];
                            if (strChar.Length > 0)
                            {
                                padChar = strChar[0];
                            }
                        }

                        if (len >= 0)
                        {
                            return Value.ToString().PadLeft(len, padChar);
                        }
                        else
                        {
                            return Value.ToString().PadRight(len * -1, padChar);
                        }                        
                    }
                    else
                    {
                        return Value.ToString();
                    }
                case "G":
                    return Value.ToString();
                // Any other letter hands the whole format string and the value to
                // Utilities.FormatStringFromObject.
                default:
                    return RalmeNex.Utilities.FormatStringFromObject(format, this.Value);                    
            }
        }

    }
}
