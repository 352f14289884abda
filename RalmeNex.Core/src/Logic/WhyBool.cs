/*
 * Wraps a boolean value together with a text reason and lets it stand in for a bool: it compares
 * equal by value alone, converts implicitly to and from bool, and combines with & and | into plain
 * bool results. The reason is held in a mutable StringBuilder that callers can append to. Value
 * and reason round-trip through binary serialization under short keys and through XML as a value
 * attribute plus a Reason element. The XML schema type is taken from a schema looked up in this
 * type's assembly.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Runtime.Serialization;

namespace RalmeNex.Logic
{
    /// <summary>
    /// XML serializers ask the static GetSchema(XmlSchemaSet) method for this type's schema.
    /// </summary>
    [Serializable]
    [XmlSchemaProvider("GetSchema")]
    public class WhyBool
        : IEquatable<bool>, ISerializable, IXmlSerializable
    {
        #region Constructors
        public WhyBool()
            : this(false, string.Empty)
        {
        }

        public WhyBool(bool value)
            : this(value, string.Empty)
        {
        }

        /// <summary>
        /// The reason starts as a copy of the given text; a null reason gives an empty builder.
        /// </summary>
        public WhyBool(bool value, string reason)
        {
            _value = value;
            _reason = new StringBuilder(reason);
        }

        /// <summary>
        /// Reads the "v" and "r" entries written by GetObjectData.
        /// </summary>
        public WhyBool(SerializationInfo info, StreamingContext context)
        {
            _value = info.GetBoolean("v");
            _reason = new StringBuilder(info.GetString("r"));
        }
        #endregion

        #region Members
        private bool _value;
        private StringBuilder _reason;
        #endregion

        #region Properties
        public bool Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Setting the property stores the caller's builder itself, so later appends by either side
        /// show up in ToString.
        /// </summary>
        public StringBuilder Reason
        {
            get { return _reason; }
            set { _reason = value; }
        }
        #endregion

        #region IEquatable<bool> members
        /// <summary>
        /// Compares only Value and ignores the reasons, so true with reason "x" equals true with
        /// reason "y"; a null argument gives false.
        /// </summary>
        public bool Equals(WhyBool other)
        {
            if (isNull(other)) return false;
            return _value == other.Value;
        }

        public bool Equals(bool other)
        {
            return other == _value;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a WhyBool, including null and a plain bool passed as object,
            // gives false.
            if (!(obj is WhyBool)) return false;
            return ((WhyBool)obj).Value == _value;
        }

        public override int GetHashCode()
        {
            // Hashing uses only the value, so two WhyBool objects with the same value have the
            // same hash code.
            return _value.GetHashCode();
        }
        #endregion

        #region Casting members
        /// <summary>
        /// Example: true with reason "ok" gives "True: ok", while an empty reason gives just
        /// "True".
        /// </summary>
        public override string ToString()
        {
            return _value.ToString() + ((_reason.Length > 0) ? ": " + _reason.ToString() : string.Empty);
        }

        /// <summary>
        /// Casting to object skips the overloaded ==, so this check does not call back into it.
        /// </summary>
        private static bool isNull(WhyBool val)
        {
            return (object)val == null;
        }

        // WhyBool to WhyBool operator overloading
        public static bool operator ==(WhyBool rhs, WhyBool lhs)
        {
            // Two null operands are equal; a single null operand gives false.
            if (isNull(rhs)) return isNull(lhs);
            return rhs.Equals(lhs);
        }

        // WhyBool to bool operator overloading
        public static bool operator ==(WhyBool rhs, bool lhs)
        {
            // Compares only the wrapped value with the bool.
            return rhs.Equals(lhs);
        }

        public static bool operator ==(bool rhs, WhyBool lhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(WhyBool rhs, WhyBool lhs)
        {
            return !(rhs == lhs);
        }

        // WhyBool to bool operator overloading
        public static bool operator !=(WhyBool rhs, bool lhs)
        {
            return !rhs.Equals(lhs);
        }

        public static bool operator !=(bool rhs, WhyBool lhs)
        {
            return !lhs.Equals(rhs);
        }

        /// <summary>
        /// The &amp; and | operators evaluate both operands and return a plain bool, so the reasons
        /// are dropped.
        /// </summary>
        public static bool operator &(bool rhs, WhyBool lhs)
        {
            return rhs & lhs.Value;
        }

        public static bool operator &(WhyBool rhs, bool lhs)
        {
            return rhs.Value & lhs;
        }

        public static bool operator &(WhyBool rhs, WhyBool lhs)
        {
            return rhs.Value & lhs.Value;
        }

        public static bool operator |(bool rhs, WhyBool lhs)
        {
            return rhs | lhs.Value;
        }

        public static bool operator |(WhyBool rhs, bool lhs)
        {
            return rhs.Value | lhs;
        }

        public static bool operator |(WhyBool rhs, WhyBool lhs)
        {
            return rhs.Value | lhs.Value;
        }

        /// <summary>
        /// A null WhyBool converts to false.
        /// </summary>
        public static implicit operator bool(WhyBool value)
        {
            if (isNull(value)) return false;
            return value.Value;
        }

        /// <summary>
        /// The new object has an empty reason.
        /// </summary>
        public static implicit operator WhyBool(bool value)
        {
            return new WhyBool(value);
        }
        #endregion

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the value attribute, which becomes false if it is missing or unparsable, moves
        /// past the start tag, and reads the text of the Reason element, which has to be the next
        /// node.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            bool.TryParse(reader.GetAttribute("value"), out _value);
            reader.Read();
            _reason = new StringBuilder(reader.ReadElementString("Reason"));
        }

        /// <summary>
        /// Writes the attribute and then one Reason child, the same order ReadXml reads them in.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("value", _value.ToString());
            writer.WriteElementString("Reason", _reason.ToString());
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Stores the reason as a string, and the deserialization constructor builds a new builder
        /// from it.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("v", _value);
            info.AddValue("r", _reason.ToString());
        }

        #endregion

        #region Provide the explicit schema for the XML stream
        /// <summary>
        /// Looks up the schema named after the framework core namespace in this type's assembly,
        /// finds the complex type named like this class, and adds the schema to the set before
        /// returning that type.
        /// </summary>
        public static System.Xml.Schema.XmlSchemaComplexType GetSchema(System.Xml.Schema.XmlSchemaSet schemaSet)
        {
            if (schemaSet == null) throw new ArgumentNullException("schemaSet");
            Type type = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
            System.Xml.Schema.XmlSchema schema = Utilities.SchemaHelpers.GetSchema(type.Assembly, Constants.FrameworkCoreNS + ".Core.xsd", ref schemaSet);
            System.Xml.Schema.XmlSchemaComplexType type1 = Utilities.SchemaHelpers.GetComplexType(schema, type.Name);
            schemaSet.Add(schema);
            return type1;
        }
        #endregion
    }
}
