using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace RalmeNex.Serialization
{
    // This namespace doc seems to be missing from the doc project when I include the namespace in the target project.
    // So I believe the doc has to exist in the same assembly.

    /// <summary>
    /// This namespace contains the classes used to perform serialization operations.
    /// </summary>
    class NamespaceDoc
    { } // class NamespaceDoc

    /// <summary>
    /// One-way formatter. Serialize writes XML element per member, and Deserialize always throws.
    /// </summary>
    public class XMLFormatter : IFormatter {

        /// <summary>
        /// Creates a new xml formatter class.
        /// </summary>
        public XMLFormatter() : this(StreamingContextStates.All) {
        } // XMLFormatter ctor

        /// <summary>
        /// Creates a new xml formatter class.
        /// </summary>
        public XMLFormatter(StreamingContextStates state) : this(state, null) { }

        /// <summary>
        /// Creates a new xml formatter class.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="state" /> is less than <see cref="F:System.Runtime.Serialization.StreamingContextStates.CrossProcess" /> or greater than <see cref="F:System.Runtime.Serialization.StreamingContextStates.Other" />.</exception>
        public XMLFormatter(StreamingContextStates state, Dictionary<Type, ObjectFilter> objectFilters) {
            // Rejects values that are not single defined members. Combined flags such as All are
            // defined, and arbitrary ORs are not.
            if (!Enum.IsDefined(typeof(StreamingContextStates), state)) {
                throw new ArgumentOutOfRangeException("state");
            }

            // Remove empty dictionaries...
            _filters = ((objectFilters != null) && objectFilters.Count == 0) ? null : objectFilters;
            
            // We stick the filters as the context because there is nowhere else to put them in the API.
            _context = new StreamingContext(state, _filters);
        } // XMLFormatter ctor

        #region Public Methods

        #region IFormatter Members

        public SerializationBinder Binder {
            get { return _binder; }
            set { _binder = value; }
        } // Binder

        public StreamingContext Context {
            get { return _context; }
            set { _context = value; }
        } // Context

        public bool OmitXmlDeclaration {
            get { return _omitXmlDeclaration; }
            set { _omitXmlDeclaration = value; }
        } // OmitXmlDeclaration

        /// <exception cref="Exception">The method or operation is not implemented.</exception>
        public object Deserialize(Stream serializationStream) {
            throw new Exception("The method or operation is not implemented.");
        } // Deserialize

        /// <summary>
        /// A null graph writes nothing, not even the XML declaration.
        /// </summary>
        public void Serialize(Stream serializationStream, object graph) {
            if (serializationStream == null) {
                throw new ArgumentNullException("serializationStream");
            }

            if (graph != null) {
                // The visited list is reset per call, so the same object can appear again in a
                // later Serialize call.
                _serializedObjects = new List<object>();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                settings.Indent = true;
                settings.OmitXmlDeclaration = _omitXmlDeclaration;
                XmlWriter writer = XmlWriter.Create(serializationStream, settings);
                _serialize(serializationStream, graph, writer);
                // The writer is flushed but never closed, so the caller's stream stays open and
                // owned by the caller.
                writer.Flush();
            }
        } // Serialize

        public ISurrogateSelector SurrogateSelector {
            get { return _surrogateSelector; }
            set { _surrogateSelector = value; }
        } // SurrogateSelector

        #endregion

        #endregion Public Methods

        #region Private Methods

        /// <exception cref="SerializationException"><paramref name="graph" /> is not serializable.</exception>
        /// <exception cref="SecurityException">The caller does not have the required security permission.</exception>
        private void _serialize(Stream serializationStream, object graph, XmlWriter writer) {
            if (graph == null) return;
            // Throws InvalidCastException if the selector returns a surrogate that does not
            // implement IJSDSerializationSurrogate.
            _log.DebugFormat("XML Serializing object of type [{0}]", graph.GetType().Name);
            bool usedSurrogate = false;

            // Only serialize the object once, we'll get a stack overflow otherwise.
            if (shouldISerializeObject(graph)) {
                // First check if there is a surrogate defined for this type...
                // If there is, use it before doing any reflection and/or recursing...
                if (_surrogateSelector != null) {
                    ISurrogateSelector matchingSelector;
                    IJSDSerializationSurrogate surrogate = (IJSDSerializationSurrogate)_surrogateSelector.GetSurrogate(graph.GetType(), _context, out matchingSelector);
                    if (surrogate != null) {
                        _log.DebugFormat("XML Serializing using surrogate [{0}]", surrogate.GetType().Name);
                        usedSurrogate = true;
                        writer.WriteStartElement(surrogate.Name);
                        writer.WriteAttributeString("type", surrogate.TypeName);
                        // The surrogate fills the SerializationInfo, and each entry becomes a
                        // child element inside the surrogate's own element.
                        SerializationInfo info = new SerializationInfo(graph.GetType(), new FormatterConverter());
                        surrogate.GetObjectData(graph, info, _context);
                        SerializationInfoEnumerator enumerator = info.GetEnumerator();
                        while (enumerator.MoveNext()) {
                            // Write the XmlData directly, this uses less resources and allows
                            // for much finer control over how the data is specified when
                            // compared to letting the framework handle it...
                            if (!writeXMLData(enumerator.Name, enumerator.ObjectType, enumerator.Value, writer)) {
                                // If the data can't be serialized directly, then revert
                                // to letting the framework do the work...
                                _log.DebugFormat("XML Serializing didn't write XML data for [{0}] type [{1}]", enumerator.Name, enumerator.ObjectType);
                                // Flushes before recursing so the nested output lands in order on
                                // the shared writer.
                                writer.Flush();
                                _serialize(serializationStream, enumerator.Value, writer);
                            }
                        }
                        writer.WriteEndElement();
                        writer.Flush();
                    }
                }
                if (!usedSurrogate) {
                    // Without a surrogate, no wrapping element is written for the object itself.
                    // Its members appear directly under the caller's current element; at the top
                    // of the document, where no element is open, the type name is the root element.
                    bool isRoot = writer.WriteState == WriteState.Start;
                    if (isRoot) writer.WriteStartElement(XmlConvert.EncodeLocalName(graph.GetType().Name));
                    MemberInfo[] mInfo = FormatterServices.GetSerializableMembers(graph.GetType(), _context);
                    object[] data = FormatterServices.GetObjectData(graph, mInfo);
                    for (int i = 0; i < mInfo.Length; i++) {
                        // Each array element is recursed into separately, and the array member
                        // gets no element of its own.
                        if (data[i] != null && data[i].GetType().IsArray) {
                            Array arr = (Array) data[i];
                            for (int j = 0; j < arr.Length; j++) {
                                writer.Flush();
                                _serialize(serializationStream, arr.GetValue(j), writer);
                            }
                        }
                        else {
                            // Write the XmlData directly, this uses less resources and allows
                            // for much finer control over how the data is specified when
                            // compared to letting the framework handle it...
                            if (!writeXMLData(mInfo[i].Name, data[i] == null ? typeof(object) : data[i].GetType(), data[i], writer)) {
                                // If the data can't be serialized directly, then revert
                                // to letting the framework do the work...
                                writer.Flush();
                                // Reference members that are not written directly are expanded
                                // inline, still without an element naming the member.
                                _serialize(serializationStream, data[i], writer);
                            }
                        }
                    }
                    if (isRoot) writer.WriteEndElement();
                }
            }
        } // _serialize

        /// <summary>
        /// Determines whether to serialize this object or not.
        /// </summary>
        /// <remarks>
        /// Avoids infinite loops and stack overflows by keeping track
        /// of the objects we've serialized and checking for duplicates.
        /// </remarks>
        private bool shouldISerializeObject(object obj) {
            // A filter runs only for an exact type match, so derived types are not filtered. Once
            // an object is filtered, it stays excluded for the formatter's lifetime.
            if (_filters != null) {
                object filtered = _filteredObjects.Find(delegate(object ob) {
                    if (object.ReferenceEquals(ob, obj))
                        return true;
                    else
                        return false;
                });
                if (filtered == null) {
                    Type type = obj.GetType();
                    if (_filters.ContainsKey(type)) {
                        ObjectFilter filter = _filters[type];
                        if (filter(obj)) {
                            _log.DebugFormat("Filtered object {0} of type {1} from serializatoin.", obj, obj.GetType());
                            _filteredObjects.Add(obj);
                            return false;
                        }
                    }
                }
                else {
                    return false;
                }
            }

            // By default always serialize everything if there is no
            // check for serializing object X in the list of objects
            // we've already checked...
            object index = _serializedObjects.Find(delegate(object ob) {
                if (object.ReferenceEquals(ob, obj))
                    return true;
                else
                    return false;
            });
            // Lookup is a linear scan, so cost grows quadratically with the number of objects in a
            // graph.
            if (index == null) {
                _serializedObjects.Add(obj);
                return true;
            }
            else
                return false;
        } // shouldISerializeObject

        private bool writeXMLData(string name, Type objectType, object value, XmlWriter writer) {
            // Value types, including structs, and strings are written as their ToString text. Null
            // is written as an empty element.
            if ((objectType.IsPrimitive || objectType.IsValueType || objectType.IsEnum || (objectType == typeof(string))) || value == null) {
                _log.DebugFormat("XML Serializing writing XML for [{0}] type [{1}]", name, objectType.Name);
                writer.WriteStartElement(XmlConvert.EncodeLocalName(name));
                writer.WriteString((value == null) ? string.Empty : value.ToString());
                writer.WriteEndElement();
                return true;
            }
            return false;
        }

        private void writeAttributes(XmlWriter writer, WELROZOAttributeStates attributes) {
            foreach (KeyValuePair<string, WELROZOAttributeState> kvp in attributes) {
                writer.WriteStartElement(kvp.Value.Name);
                writeObject(writer, kvp.Value.Value);
                writer.WriteEndElement();
            }
        } // writeAttributes

        /// <summary>
        /// IXmlSerializable values, enums, Guid and char are written via ToString. Everything else
        /// goes through WriteValue, which throws for unsupported types.
        /// </summary>
        private void writeObject(XmlWriter writer, object value) {
            if (value == null) {
                // Don't write null objects...
                // The abscense of data points to a null.
                return;
            }

            if (value is IXmlSerializable) {
                writer.WriteValue(value.ToString());
            }
            else if(value.GetType().IsEnum || value.GetType().FullName == "System.Guid"  || value.GetType().FullName == "System.Char") {
                writer.WriteValue(value.ToString());
            }
            else {
                writer.WriteValue(value);
            }
        } // writeObject

        #endregion Private Methods

        /// <summary>
        /// Gets and sets the serialization binder to use when serializing data.
        /// </summary>
        private SerializationBinder _binder = null;

        /// <summary>
        /// The context defines where this serializer is expected to be used.
        /// </summary>
        private StreamingContext _context = new StreamingContext();
        private ISurrogateSelector _surrogateSelector = null;
        private List<object> _serializedObjects = new List<object>();
        private List<object> _filteredObjects = new List<object>();
        private Dictionary<Type, ObjectFilter> _filters = null;
        private bool _omitXmlDeclaration = false;
        private ILog _log = LogManager.GetLogger(typeof(XMLFormatter));

    } // class XMLFormatter

} // namespace RalmeNex.Serialization
