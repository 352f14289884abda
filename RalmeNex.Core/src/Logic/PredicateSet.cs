/*
 * Builds and stores a flat, ordered list of predicate expressions in which the AND and OR
 * connectives and the opening and closing precedence markers are list entries of their own, placed
 * between the real expressions. The builder methods append entries while a running precedence
 * level counts open groups and stamps each added expression with the current level. The same list
 * can be rebuilt from XML, binary serialization data, a configuration element collection or a text
 * string. It can be written back to XML, serialization data or configuration, with each format
 * encoding markers by name and real expressions by their fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using RalmeNex.Configuration;
using System.Runtime.Serialization;
using System.Text;

namespace RalmeNex.Logic
{
    /// <summary>
    /// This class allows represents a group of PredicateExpression objects
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "PredicateSet")]
    public class PredicateSet : IEnumerable<PredicateExpression>, IXmlSerializable, ISerializable
    {
        #region Protected constructor for serialization - hopefully!
        /// <summary>
        /// Rebuilds the list from the entries GetObjectData wrote, relying on them being enumerated
        /// in the order they were added: a "var" entry starts a new expression, the "op" and
        /// "varType" entries fill it in, and the "qual" entry completes it and adds it to the list.
        /// The numeric suffix on each name is not used here.
        /// </summary>
        protected PredicateSet(SerializationInfo info, StreamingContext context)
        {
            _precedenceLevel = info.GetInt32("prec");
            _expressions = new List<PredicateExpression>();

            PredicateExpression bufferPredExp = null;
            SerializationInfoEnumerator e = info.GetEnumerator();
            while (e.MoveNext())
            {
                SerializationEntry val = e.Current;
                if (val.Name.StartsWith("and"))
                {
                    _expressions.Add(PredicateExpression.And);
                    continue;
                }
                else if (val.Name.StartsWith("or"))
                {
                    _expressions.Add(PredicateExpression.Or);
                    continue;
                }
                else if (val.Name.StartsWith("begin"))
                {
                    _expressions.Add(PredicateExpression.BeginPrecedence);
                    continue;
                }
                else if (val.Name.StartsWith("end"))
                {
                    _expressions.Add(PredicateExpression.EndPrecedence);
                    continue;
                }
                else if (val.Name.StartsWith("varType"))
                {
                    // The varType test has to come before the var test because every "varType"
                    // name also starts with "var"; in the other order the type entry would start a
                    // fresh expression instead.
                    bufferPredExp.VariableType = (TypeOfData)val.Value;
                    continue;
                }
                else if (val.Name.StartsWith("var"))
                {
                    bufferPredExp = new PredicateExpression();
                    bufferPredExp.Variable = val.Value as string;
                    continue;
                }
                else if (val.Name.StartsWith("op"))
                {
                    bufferPredExp.Operator = (PredicateOperators)val.Value;
                    continue;
                }
                else if (val.Name.StartsWith("qual"))
                {
                    bufferPredExp.Qualifier = val.Value as string;
                    _expressions.Add(bufferPredExp);
                    continue;
                }
            }
        }
        #endregion

        #region Members
        /// <summary>
        /// Ordered entries: real expressions interleaved with And, Or, BeginPrecedence and
        /// EndPrecedence markers.
        /// </summary>
        private List<PredicateExpression> _expressions = null;
        /// <summary>
        /// Number of currently open precedence groups. BeginPrecedence raises it, EndPrecedence
        /// lowers it, and each expression is stamped with it as it is added.
        /// </summary>
        private int _precedenceLevel = 0;
        #endregion

        #region Constructors
        public PredicateSet()
        {
            _expressions = new List<PredicateExpression>();
        }

        /// <summary>
        /// Starts the set with one expression at level 0, with no connective before it.
        /// </summary>
        public PredicateSet(PredicateExpression firstExpression)
            : this()
        {
            firstExpression.PrecedenceLevel = _precedenceLevel;
            _expressions.Add(firstExpression);
        }
        #endregion

        public enum PredicateConnective
        {
            And,
            Or
        }

        #region Utility Methods

        /// <summary>
        /// Appends the connective marker and then the expression, stamping the expression with the
        /// current level. The connective is skipped while the list is empty, so the set never
        /// starts with And or Or. For example, Add(And, a) on an empty set gives [a], and a
        /// following Add(Or, b) gives [a, Or, b].
        /// </summary>
        public void Add(PredicateConnective connective, PredicateExpression expression)
        {
            if (_expressions.Count > 0)
            {
                switch (connective)
                {
                    case PredicateConnective.And:
                        _expressions.Add(PredicateExpression.And);
                        break;
                    case PredicateConnective.Or:
                        _expressions.Add(PredicateExpression.Or);
                        break;
                }
            }
            expression.PrecedenceLevel = _precedenceLevel;
            _expressions.Add(expression);
        }

        /// <summary>
        /// Removes the expression together with one neighbouring connective so the remaining
        /// entries still alternate. Example: removing b from [a, And, b] finds pos 2 and drops
        /// entries 1 and 2, leaving [a]. Removing a instead finds pos 0, drops a, then drops the
        /// And that slid into position 0, leaving [b].
        /// </summary>
        public void Remove(PredicateExpression expression)
        {
            int pos = _expressions.IndexOf(expression);
            if (pos == 0)
            {
                _expressions.RemoveAt(pos);
                if (_expressions.Count > 0)
                {
                    _expressions.RemoveAt(pos);
                }
            }
            else if (pos > 0 && _expressions[pos - 1].IsBeginPrecedence)
            {
                // An expression right after an opening marker has no connective before it, so the
                // connective after it, if there is one, is removed instead.
                _expressions.RemoveAt(pos);
                if (pos < _expressions.Count && (_expressions[pos].IsAnd || _expressions[pos].IsOr))
                {
                    _expressions.RemoveAt(pos);
                }
            }
            else
            {
                _expressions.RemoveRange(pos - 1, 2);
            }
            // The removed expression goes back to level 0.
            expression.PrecedenceLevel = 0;
        }

        /// <summary>
        /// The search also visits marker entries, so the match has to handle them.
        /// </summary>
        public PredicateExpression Find(Predicate<PredicateExpression> match)
        {
            return _expressions.Find(match);
        }

        public List<PredicateExpression> FindAll(Predicate<PredicateExpression> match)
        {
            return _expressions.FindAll(match);
        }


        /// <summary>
        /// Adds the opening expression and throws InvalidOperationException if the set already
        /// holds any entry.
        /// </summary>
        public void First(PredicateExpression expression)
        {
            if (_expressions.Count > 0) throw new InvalidOperationException();
            expression.PrecedenceLevel = _precedenceLevel;
            _expressions.Add(expression);
        }
        public void And(PredicateExpression expression)
        {
            Add(PredicateConnective.And, expression);
        }

        public void Or(PredicateExpression expression)
        {
            Add(PredicateConnective.Or, expression);
        }

        /// <summary>
        /// Opens a group with no connective. The level rises first, so the expression gets the new
        /// inner level and sits just after the "(" marker; on an empty set this gives [(, a] with a
        /// at level 1.
        /// </summary>
        public void BeginPrecedence(PredicateExpression expression)
        {
            _precedenceLevel++;
            expression.PrecedenceLevel = _precedenceLevel;
            _expressions.Add(PredicateExpression.BeginPrecedence);
            _expressions.Add(expression);
        }

        /// <summary>
        /// Like the overload above, but a connective goes before the "(" marker when the list is
        /// not empty. For example, [a] becomes [a, And, (, b] with b at level 1.
        /// </summary>
        public void BeginPrecedence(PredicateConnective connective, PredicateExpression expression)
        {
            _precedenceLevel++;
            expression.PrecedenceLevel = _precedenceLevel;
            Add(connective, PredicateExpression.BeginPrecedence);
            _expressions.Add(expression);
        }

        /// <summary>
        /// Opens a group with only the marker; the next expression added carries the raised level.
        /// </summary>
        public void BeginPrecedence()
        {
            _precedenceLevel++;
            _expressions.Add(PredicateExpression.BeginPrecedence);
        }

        /// <summary>
        /// Adds the group's last expression at the inner level, lowers the level, then closes the
        /// group with a ")" marker. Example: at level 1 with [(, a], EndPrecedence(Or, b) gives [(,
        /// a, Or, b, )], with b at level 1 and the level back at 0.
        /// </summary>
        public void EndPrecedence(PredicateConnective connective, PredicateExpression expression)
        {
            Add(connective, expression);
            _precedenceLevel--;
            _expressions.Add(PredicateExpression.EndPrecedence);
        }

        public void EndPrecedence()
        {
            _precedenceLevel--;
            _expressions.Add(PredicateExpression.EndPrecedence);
        }
        #endregion

        #region Properties
        public int PrecedenceLevel
        {
            get { return _precedenceLevel; }
        }

        public int Count
        {
            get { return _expressions.Count; }
        }

        /// <summary>
        /// Empties the entries but leaves the precedence level as it was.
        /// </summary>
        public void Clear()
        {
            _expressions.Clear();
        }

        /// <summary>
        /// One line per entry, markers included, in list order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (PredicateExpression exp in _expressions)
            {
                sb.AppendLine(exp.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the connective marker, then every entry of the other set in order, markers
        /// included; the copied expressions keep the levels they already carry.
        /// </summary>
        public void Append(PredicateConnective connective, PredicateSet predicateSet)
        {
            _expressions.Add((connective == PredicateConnective.And) ? PredicateExpression.And : PredicateExpression.Or);

            foreach (PredicateExpression exp in predicateSet)
            {
                _expressions.Add(exp);
            }
        }
        #endregion

        #region IEnumerable<PredicateExpression> Members
        public IEnumerator<PredicateExpression> GetEnumerator()
        {
            return _expressions.GetEnumerator();
        }

        /// <summary>
        /// Read-only access by position, with markers counted as entries.
        /// </summary>
        public PredicateExpression this[int index]
        {
            get
            {
                return _expressions[index];
            }
        }
        #endregion

        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IXmlSerializable Members
        
        /// <summary>
        /// Returns null, so this method supplies no schema.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the precedenceLevel attribute, which becomes 0 if it is missing or not an integer,
        /// then reads each child element. And, Or, BeginPrecedence and EndPrecedence become
        /// markers; any other element goes to PredicateExpression.ReadXml, which has to consume
        /// that element for the loop to move on. An empty element returns right after its start tag
        /// is read. Entries are appended to whatever the list already holds.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            int.TryParse(reader.GetAttribute("precedenceLevel"), out _precedenceLevel);
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.Name == "And")
                {
                    _expressions.Add(PredicateExpression.And);
                    reader.Read();
                    continue;
                }
                else if (reader.Name == "Or")
                {
                    _expressions.Add(PredicateExpression.Or);
                    reader.Read();
                    continue;
                }
                else if (reader.Name == "BeginPrecedence")
                {
                    _expressions.Add(PredicateExpression.BeginPrecedence);
                    reader.Read();
                    continue;
                }
                else if (reader.Name == "EndPrecedence")
                {
                    _expressions.Add(PredicateExpression.EndPrecedence);
                    reader.Read();
                    continue;
                }
                else
                {
                    PredicateExpression pe = new PredicateExpression();
                    pe.ReadXml(reader);
                    _expressions.Add(pe);
                    continue;
                }
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Counterpart of ReadXml: markers become empty elements named And, Or, BeginPrecedence or
        /// EndPrecedence, and each other entry is wrapped in a PredicateExpression element whose
        /// contents the expression writes itself. The enclosing element is written by the caller.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("precedenceLevel", _precedenceLevel.ToString());
            foreach (PredicateExpression exp in _expressions)
            {
                if (exp.IsAnd)
                    writer.WriteElementString("And", string.Empty);
                else if (exp.IsOr)
                    writer.WriteElementString("Or", string.Empty);
                else if (exp.IsBeginPrecedence)
                    writer.WriteElementString("BeginPrecedence", string.Empty);
                else if (exp.IsEndPrecedence)
                    writer.WriteElementString("EndPrecedence", string.Empty);
                else
                {
                    writer.WriteStartElement("PredicateExpression");
                    exp.WriteXml(writer);
                    writer.WriteEndElement();
                }
            }
        }

        #endregion
        #region ISerializable Members
        /// <summary>
        /// Writes "prec", then entries suffixed with the list index so every name is unique.
        /// Markers become and{i}, or{i}, begin{i} or end{i} with null values, and each expression
        /// becomes var{i}, op{i}, varType{i} and qual{i}. The deserialization constructor depends
        /// on this order, with var first and qual last.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            PredicateExpression pe = null;
            info.AddValue("prec", _precedenceLevel);
            for (int i = 0; i < _expressions.Count; i++)
            {
                pe = _expressions[i];
                if (pe.IsAnd)
                {
                    info.AddValue(string.Format("and{0}", i), null);
                    continue;
                }
                else if (pe.IsOr)
                {
                    info.AddValue(string.Format("or{0}", i), null);
                    continue;
                }
                else if (pe.IsBeginPrecedence)
                {
                    info.AddValue(string.Format("begin{0}", i), null);
                    continue;
                }
                else if (pe.IsEndPrecedence)
                {
                    info.AddValue(string.Format("end{0}", i), null);
                    continue;
                }
                else
                {
                    info.AddValue(string.Format("var{0}", i), pe.Variable);
                    info.AddValue(string.Format("op{0}", i), (int)pe.Operator);
                    info.AddValue(string.Format("varType{0}", i), (int)pe.VariableType);
                    info.AddValue(string.Format("qual{0}", i), pe.Qualifier);
                    continue;
                }
            }
        }
        #endregion


        #region Things to convert to and from.
        /// <summary>
        /// Copies each entry, markers included, into the collection at consecutive indices starting
        /// at 0.
        /// </summary>
        public static PredicateExpressionConfigurationElementCollection ToConfig(PredicateSet predicate)
        {
            PredicateExpressionConfigurationElementCollection container = new PredicateExpressionConfigurationElementCollection();
            int i = 0;
            foreach (PredicateExpression exp in predicate)
            {
                container[i++] = PredicateExpression.ToConfig(exp);
            }
            return container;
        }

        /// <summary>
        /// Converts each element in order and recomputes the levels on the way: each entry gets the
        /// level in force before its own marker is applied. Example: [(, a, ), Or, b] gives levels
        /// 0, 1, 1, 0, 0, and the set ends at level 0.
        /// </summary>
        public static PredicateSet FromConfig(PredicateExpressionConfigurationElementCollection config)
        {
            if (config == null) throw new ArgumentNullException("config");
            PredicateSet set = new PredicateSet();
            foreach (PredicateExpressionConfigurationElement cfgPredExp in config)
            {
                PredicateExpression exp = PredicateExpression.FromConfig(cfgPredExp);
                exp.PrecedenceLevel = set._precedenceLevel;
                if (exp.IsBeginPrecedence) set._precedenceLevel++;
                if (exp.IsEndPrecedence) set._precedenceLevel--;
                set._expressions.Add(exp);
            }
            return set;
        }

        /// <summary>
        /// Parses text such as "(a = 1 OR b = 2) AND c = 3" by splitting it on AND, then on OR, and
        /// peeling leading "(" and trailing ")" off each piece as separate tokens. That example
        /// yields the tokens (, a = 1, OR, b = 2, ), AND, c = 3. Null or empty input returns null.
        /// </summary>
        public static PredicateSet FromString(string predicate)
        {
            if (Utilities.IsNullOrEmpty(predicate)) return null;
            PredicateSet set = new PredicateSet();
            List<string> predicates = new List<string>();

            // Only these three spellings, each with one space on either side, count as separators.
            string[] AndSegments = predicate.Split(new string[] { " AND ", " and ", " And " }, StringSplitOptions.RemoveEmptyEntries);
            string[] OrSegments;
            bool done = true;
            int pops = 0;
            for (int i = 0; i < AndSegments.Length; i++)
            {
                // An AND token goes between consecutive AND segments, never before the first one.
                if (predicates.Count > 0)
                    predicates.Add("AND");
                OrSegments = AndSegments[i].Split(new string[] { " OR ", " or ", " Or " }, StringSplitOptions.RemoveEmptyEntries);
                if (OrSegments.Length > 0)
                {
                    for (int j = 0; j < OrSegments.Length; j++)
                    {
                        pops = 0;
                        if (j > 0)
                            predicates.Add("OR");
                        // Each leading parenthesis becomes a "(" token placed before the
                        // expression text.
                        done = OrSegments[j].StartsWith("(");
                        while (done)
                        {
                            predicates.Add("(");
                            OrSegments[j] = OrSegments[j].Substring(1);
                            done = OrSegments[j].StartsWith("(");
                        }
                        // Trailing parentheses are counted, stripped, and emitted as ")" tokens
                        // after the expression text.
                        done = OrSegments[j].EndsWith(")");
                        while (done)
                        {
                            pops++;
                            OrSegments[j] = OrSegments[j].Substring(0, OrSegments[j].Length - 1);
                            done = OrSegments[j].EndsWith(")");
                        }
                        predicates.Add(OrSegments[j]);
                        for (int k = 0; k < pops; k++)
                        {
                            predicates.Add(")");
                        }
                    }
                }
                else //OrSegments.Length == 0
                {
                    // Reached only when splitting the AND segment on OR leaves no entries; only
                    // trailing parentheses are peeled here.
                    pops = 0;
                    done = AndSegments[i].EndsWith(")");
                    while (done)
                    {
                        pops++;
                        AndSegments[i] = AndSegments[i].Substring(0, AndSegments[i].Length - 1);
                        done = AndSegments[i].EndsWith(")");
                    }
                    predicates.Add(AndSegments[i]);
                    for (int k = 0; k < pops; k++)
                    {
                        predicates.Add(")");
                    }
                }
            }

            // Turns tokens into entries; any token that is not exactly a marker token is parsed as
            // one expression.
            foreach (string s in predicates)
            {
                if (s.Equals("AND"))
                    set._expressions.Add(PredicateExpression.And);
                else if (s.Equals("OR"))
                    set._expressions.Add(PredicateExpression.Or);
                else if (s.Equals("("))
                    set._expressions.Add(PredicateExpression.BeginPrecedence);
                else if (s.Equals(")"))
                    set._expressions.Add(PredicateExpression.EndPrecedence);
                else
                {
                    set._expressions.Add(PredicateExpression.FromString(s));
                }
            }

            return set;
        }

        #endregion
    }
}
