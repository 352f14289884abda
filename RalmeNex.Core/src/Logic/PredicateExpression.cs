using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Text.RegularExpressions;

namespace RalmeNex.Logic
{
    /// <summary>
    /// Represents an expression for testing a particular data element.
    /// Standard set of expressions are And, Or, Begin Precedence (
    /// and End Precedence )
    /// </summary>
	[Serializable]
    [XmlRootAttribute(ElementName = "PredicateExpression")]
	public class PredicateExpression : IXmlSerializable, System.Runtime.Serialization.ISerializable 
	{

        /// <summary>
        /// Represents an and operator
        /// </summary>
        public static readonly PredicateExpression And = null;

        /// <summary>
        /// Represents an or operator
        /// </summary>
        public static readonly PredicateExpression Or = null;

        /// <summary>
        /// Represents an begin precedence operator
        /// </summary>
        public static readonly PredicateExpression BeginPrecedence = null;

        /// <summary>
        /// Represents an end precedence operator
        /// </summary>
        public static readonly PredicateExpression EndPrecedence = null;

        /// <summary>
        /// The four markers are plain instances told apart only by reference identity (IsAnd, IsOr,
        /// ToConfig, ToString compare with ==), so they must stay single shared instances; a copy
        /// with the same fields is treated as an ordinary condition.
        /// </summary>
        static PredicateExpression()
        {
            And = new PredicateExpression();
            Or = new PredicateExpression();
            BeginPrecedence = new PredicateExpression();
            EndPrecedence = new PredicateExpression();
        }

        private string _variable = string.Empty;
        private PredicateOperators _operator = default(PredicateOperators);
        private string _qualifier = string.Empty;
        private TypeOfData _variableType = TypeOfData.Unknown;
        private object _tag = null;
        private string _variableDisplay = string.Empty;
        private int _precedenceLevel = 0;



        /// <summary>
        /// Retrieves a list of applicable operators for the given
        /// data type
        /// </summary>
        /// <param name="dataType">field data type</param>
        /// <returns>an array of applicable operators for the given data type</returns>
        public static PredicateOperators[] GetOperators(TypeOfData dataType)
        {

            switch (dataType)
            {
                case TypeOfData.AlphaNumeric:
                case TypeOfData.Alpha:
                case TypeOfData.AlphaSpecial:
                case TypeOfData.NumericSpecial:
                case TypeOfData.AlphaNumericSpecial:
                case TypeOfData.MICR:
                    // Text-like types allow every operator the enum defines, so an operator added
                    // to PredicateOperators becomes available for these types automatically.
                    return (PredicateOperators[])Enum.GetValues(typeof(PredicateOperators));
                case TypeOfData.Currency:
                case TypeOfData.Numeric:
                    return new PredicateOperators[]{PredicateOperators.EqualTo,
                                                 PredicateOperators.NotEqualTo,
                                                 PredicateOperators.GreaterThan,
                                                 PredicateOperators.GreaterThanOrEqualTo,
                                                 PredicateOperators.LessThan,
                                                 PredicateOperators.LessThanOrEqualTo,
                                                 PredicateOperators.IsEmpty,
                                                 PredicateOperators.IsNotEmpty};
                case TypeOfData.Date:
                    return new PredicateOperators[]{PredicateOperators.EqualTo,
                                                 PredicateOperators.GreaterThan,
                                                 PredicateOperators.GreaterThanOrEqualTo,
                                                 PredicateOperators.LessThan,
                                                 PredicateOperators.LessThanOrEqualTo,
                                                 PredicateOperators.IsEmpty,
                                                 PredicateOperators.IsNotEmpty};
                default:
                    // Unknown and any type not listed give an empty array rather than null.
                    return new PredicateOperators[] { };

            }
        }

        /// <summary>
        /// Determines whether or not the given expression is valid
        /// </summary>
        /// <param name="expression">expression to validate</param>
        /// <returns>true if the expression is valid, false otherwise</returns>
        public bool IsExpressionValid(PredicateExpression expression)
        {

            bool bRC = false;

            // Emptiness tests ignore the qualifier, so any qualifier, including null, passes for
            // them.
            if ((expression.Operator == PredicateOperators.IsEmpty) || (expression.Operator == PredicateOperators.IsNotEmpty))
            {
                bRC = true;
            }
            else
            {
                // Only Numeric, Date and Currency qualifiers are parsed; Numeric needs an Int32,
                // so "1.5" or a value above 2147483647 fails. This looks at the argument, not at
                // this instance.
                switch (expression.VariableType)
                {
                    case TypeOfData.Numeric:
                        int i;
                        bRC = int.TryParse(expression.Qualifier, out i);
                        break;
                    case TypeOfData.Date:
                        UniversalDateTime d;
                        bRC = UniversalDateTime.TryParse(expression.Qualifier, true, out d);
                        break;
                    case TypeOfData.Currency:
                        decimal de;
                        bRC = decimal.TryParse(expression.Qualifier, out de);
                        break;
                    default:
                        bRC = true;
                        break;
                }
            }

            return bRC;
        }



        /// <summary>
        /// Creates and initializes a new <see cref="PredicateExpression"/>
        /// </summary>
        public PredicateExpression() { }

        /// <summary>
        /// Gets/sets a brief description of the expression or zero or more key/value pairs
        /// </summary>
        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

        /// <summary>
        /// Gets the integer value indicating precedence level
        /// </summary>
        public int PrecedenceLevel
        {
            get { return _precedenceLevel; }
            internal set { _precedenceLevel = value; }
        }

        /// <summary>
        /// Creates an instance of the <see cref="PredicateExpression"/> by reading in
        /// from the serialization stream
        /// </summary>
        /// <param name="info">serialized stream information</param>
        /// <param name="context">serialized stream context</param>
        protected PredicateExpression(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // Keys and integer encodings here must match GetObjectData; enum values are stored as
            // integers, so renumbering TypeOfData or PredicateOperators changes the meaning of
            // streams already saved.
            _variable = info.GetString("var");
            _variableType = (TypeOfData)info.GetInt32("varType");
            _operator = (PredicateOperators)info.GetInt32("op");
            _qualifier = info.GetString("qual");
            _precedenceLevel = info.GetInt32("precLev");
            // Binary deserialization always yields a new instance, so a marker that went through
            // this path is no longer reference-equal to And, Or, BeginPrecedence or EndPrecedence
            // and reads back as an ordinary condition with an empty variable.
            _tag = "fromISerializable";
        }



        /// <summary>
        /// Initializes a ne instance of the <see cref="PredicateExpression"/> class
        /// </summary>
        /// <param name="variable">variable name</param>
        /// <param name="op">operator</param>
        /// <param name="qualifier">qualifier</param>
        /// <param name="variableType">variable type</param>
        public PredicateExpression(string variable, PredicateOperators op, string qualifier, TypeOfData variableType)
		{
            Variable = variable;
            Operator = op;
            Qualifier = qualifier;
            VariableType = variableType;
        }

        /// <summary>
        /// Gets/sets the variable name
        /// </summary>
        public string Variable
        {
            get
            {
                return _variable;
            }
            set
            {
                // An empty or non-alphanumeric name is rejected here, so FromString and FromConfig
                // throw for such names instead of building an expression.
                if (string.IsNullOrEmpty(value)) throw new ArgumentNullException("value");
                if (!CommonValidation.IsAlphaNumeric(value)) throw new ArgumentOutOfRangeException("value");

                _variable = value;

                // The display name follows the first variable name set and is not replaced
                // afterwards, so renaming the variable keeps the earlier display text unless
                // VariableDisplay is set directly.
                if (Utilities.IsNullOrEmpty(_variableDisplay))
                {
                    _variableDisplay = _variable;
                }
            }
        }

        /// <summary>
        /// Gets/sets the 'display' variable name
        /// </summary>
        public string VariableDisplay
        {
            get
            {
                return _variableDisplay;
            }
            set
            {
                if (string.IsNullOrEmpty(value)) throw new ArgumentNullException("value");
                _variableDisplay = value;
            }
        }

        /// <summary>
        /// Gets/sets the equation operator
        /// </summary>
        public PredicateOperators Operator
        {
            get
            {
                return _operator;
            }
            set
            {
                _operator = value;
            }
        }

        /// <summary>
        /// Get/sets the value to compare to
        /// </summary>
        public string Qualifier
        {
            get
            {
                return _qualifier;
            }
            set
            {
                _qualifier = value;
            }
        }

        /// <summary>
        /// Gets/sets the <see cref="TypeOfData"/> for the variable
        /// </summary>
        public TypeOfData VariableType
        {
            get
            {
                return _variableType;
            }
            set
            {
                _variableType = value;
            }
        }


        /// <summary>
        /// True if this instance represents an 'and' expression
        /// </summary>
        public bool IsAnd
        {
            // Reference comparison, so only the shared static instance counts as a marker.
            get { return (this == PredicateExpression.And); }
        }

        /// <summary>
        /// True if this instance represents an 'or' expressions
        /// </summary>
        public bool IsOr
        {
            get { return (this == PredicateExpression.Or); }
        }

        /// <summary>
        /// True if this instance represents a begin precedence expression
        /// </summary>
        public bool IsBeginPrecedence
        {
            get { return (this == PredicateExpression.BeginPrecedence); }
        }

        /// <summary>
        /// True if this instance represents an end precedence expression
        /// </summary>
        public bool IsEndPrecedence
        {
            get { return (this == PredicateExpression.EndPrecedence); }
        }


        /// <summary>
        /// Returns a brief string representation of this instance
        /// </summary>
        /// <returns>a brief string representation of this instance</returns>
        public override string ToString()
        {
            if (IsAnd) return " AND ";
            else if (IsOr) return " OR ";
            else if (IsBeginPrecedence) return " (";
            else if (IsEndPrecedence) return ") ";
            else return string.Format("{0} {1} {2}", _variable, _operator.ToString(), _qualifier);
        }



        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Attribute names must match WriteXml. A missing attribute makes Enum.Parse or
            // int.Parse throw, and enum names are written as text, so renaming an enum member
            // breaks XML saved earlier.
            _variable = reader.GetAttribute("variable");
            _variableType = (TypeOfData)Enum.Parse(typeof(TypeOfData), reader.GetAttribute("variableType"));
            _operator = (PredicateOperators)Enum.Parse(typeof(PredicateOperators), reader.GetAttribute("operator"));
            _qualifier = reader.GetAttribute("qualifier");
            _precedenceLevel = int.Parse(reader.GetAttribute("precedenceLevel"));

            // Moves the reader past this element so the caller's reader ends after it; the
            // attributes have to be read before this call because they belong to the current
            // element.
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("variable", _variable);
            writer.WriteAttributeString("variableType", _variableType.ToString());
            writer.WriteAttributeString("operator", _operator.ToString());
            writer.WriteAttributeString("qualifier", _qualifier);
            writer.WriteAttributeString("precedenceLevel", _precedenceLevel.ToString());

        }

        #endregion



        #region ISerializable Members

        /// <summary>
        /// Writes out the contents of this instance using binary serialization
        /// </summary>
        /// <param name="info">serialized data</param>
        /// <param name="context">serialization context</param>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("var", _variable);
            info.AddValue("varType", (int)_variableType);
            info.AddValue("op", (int)_operator);
            info.AddValue("qual", _qualifier);
            info.AddValue("precLev", _precedenceLevel);
        }

        #endregion



        #region CONFIGURATION CONVERTERS
        /// <summary>
        /// Converts a <see cref="PredicateExpression"/> to <see cref="RalmeNex.Configuration.PredicateExpressionConfigurationElement"/>
        /// </summary>
        /// <param name="expression">expression to convert</param>
        /// <returns>
        /// <see cref="RalmeNex.Configuration.PredicateExpressionConfigurationElement"/>
        /// representing the current expression
        /// </returns>
        public static Configuration.PredicateExpressionConfigurationElement ToConfig(PredicateExpression expression)
        {
            if (expression == null) throw new ArgumentNullException("expression");


            Configuration.PredicateExpressionConfigurationElement configElement = new RalmeNex.Configuration.PredicateExpressionConfigurationElement();

            // Markers are stored by instance name only, without variable fields, so FromConfig can
            // give back the shared marker instances and reference equality still holds after a
            // round trip.
            if (expression == PredicateExpression.And) configElement.InstanceName = Configuration.PredicateExpressionConfigurationElement.InstanceNames.And;
            else if (expression == PredicateExpression.Or) configElement.InstanceName = Configuration.PredicateExpressionConfigurationElement.InstanceNames.Or;
            else if (expression == PredicateExpression.BeginPrecedence) configElement.InstanceName = Configuration.PredicateExpressionConfigurationElement.InstanceNames.BeginPrecedence;
            else if (expression == PredicateExpression.EndPrecedence) configElement.InstanceName = Configuration.PredicateExpressionConfigurationElement.InstanceNames.EndPrecedence;
            else
            {
                configElement.Variable = expression.Variable;
                configElement.Operator = expression.Operator;
                configElement.Qualifier = expression.Qualifier;
                configElement.VariableType = expression.VariableType;
            }

            return configElement;
        }

        /// <summary>
        /// Converts a <see cref="Configuration.PredicateExpressionConfigurationElement"/> to a <see cref="PredicateExpression"/>
        /// </summary>
        /// <param name="config">configuration to convert</param>
        /// <returns>the predicate expression represented by the current configuration element</returns>
        public static PredicateExpression FromConfig(Configuration.PredicateExpressionConfigurationElement config)
        {
            if (config == null) throw new ArgumentNullException("config");

            switch (config.InstanceName)
            {
                case Configuration.PredicateExpressionConfigurationElement.InstanceNames.And:
                    return PredicateExpression.And;
                case Configuration.PredicateExpressionConfigurationElement.InstanceNames.Or:
                    return PredicateExpression.Or;
                case Configuration.PredicateExpressionConfigurationElement.InstanceNames.BeginPrecedence:
                    return PredicateExpression.BeginPrecedence;
                case Configuration.PredicateExpressionConfigurationElement.InstanceNames.EndPrecedence:
                    return PredicateExpression.EndPrecedence;
                default:
                    // Goes through the public constructor, so the variable name is checked again
                    // and PrecedenceLevel starts at 0, since the configuration element does not
                    // carry it.
                    return new PredicateExpression(config.Variable, config.Operator, config.Qualifier, config.VariableType);
            }
        }
        #endregion



        #region STATIC METHODS


        /// <summary>
        /// Validates and parses an expression in the form
        /// Variable Operator Qualifier from a string.
        /// </summary>
        /// <param name="expression">string to convert to a <see cref="PredicateExpression"/></param>
        /// <returns>a newly initialized <see cref="PredicateExpression" /></returns>
        static public PredicateExpression FromString(string expression)
        {
            /* Expression form is
             * 
             *      Variable Operator Qualifier
             * 
             * where Assumptions are:
             *      1) Variables are all a continuous string not containing
             *          delimiters (ie. "Last Name"), not surrounded by quotes
             *      2) Operator is a valid expression operator
             *      3) Qualifier begins with a single quote or number and ends
             *          with a single quote or number or are a pair of integers or 
             *          is a comma-delimited list of qualifiers, perhaps surrounded 
             *          in quotes (simple strings)
             *      4) Variables are alpha/numeric only, no special characters allows
             *         otherwise exception is thrown (ie. if the variable exists with these
             *         charaters, the user should strip them out first)
             */


            // validate and get the variable
            int first = expression.IndexOf(' ');
            // The variable ends at the first space, so names containing spaces cannot be parsed;
            // with no space IndexOf gives -1 and Substring throws.
            string variable = expression.Substring(0, first).Trim();

            // remove the variable and pull out the operator
            expression = expression.Substring(first + 1);
            // The operator is the next space-delimited word; everything after it, spaces included,
            // becomes the qualifier. Input with no second space throws here.
            first = expression.IndexOf(' ');
            string strOperator = expression.Substring(0, first);
            string qualifier = expression.Substring(first + 1);


            // The BeginsIn starting value never survives, because each case of the switch either
            // sets op or throws.
            PredicateOperators op = PredicateOperators.BeginsIn;


            // remove case and whitespace crud from operator
            string lower = strOperator.ToLower().Trim();
            switch (lower)
            {
                case "=":
                case "equalto":
                    op = PredicateOperators.EqualTo;
                    break;
                case "<>":
                case "notequalto":
                    op = PredicateOperators.NotEqualTo;
                    break;
                case "<":
                case "lessthan":
                    op = PredicateOperators.LessThan;
                    break;
                case "<=":
                case "lessthanorequalto":
                    op = PredicateOperators.LessThanOrEqualTo;
                    break;
                case ">":
                case "greaterthan":
                    op = PredicateOperators.GreaterThan;
                    break;
                case ">=":
                case "greaterthanorequalto":
                    op = PredicateOperators.GreaterThanOrEqualTo;
                    break;
                case "in":
                case "isoneof":
                    op = PredicateOperators.IsOneOf;
                    break;
                case "like":
                    op = PredicateOperators.Like;
                    break;
                case "beginsin":
                    op = PredicateOperators.BeginsIn;
                    break;
                case "endsin":
                    op = PredicateOperators.EndsIn;
                    break;
                case "is":
                    // "is" needs a following word, so "X is not empty" gives IsNotEmpty and "X is
                    // empty" gives IsEmpty; the qualifier text stays stored as written.
                    if (qualifier.Trim().StartsWith("not",StringComparison.OrdinalIgnoreCase))
                    {
                        op = PredicateOperators.IsNotEmpty;
                    }
                    else
                    {
                        op = PredicateOperators.IsEmpty;
                    }
                    break;
                default:
                    throw new Exception(Resources.ERR_MALFORMED_PREDICATE_STRING); 
            }


            // detect the datatype
            TypeOfData dataType = TypeOfData.AlphaNumericSpecial;
            Regex rx = new Regex(",");
            qualifier = qualifier.Trim();
            // A leading quote or two or more commas marks text; for example "'a','b'" has one
            // comma but a quote, and "1,2,3" has two commas. A single unquoted comma such as "1,2"
            // goes on to the number checks.
            if (qualifier.StartsWith("'") || rx.Matches(qualifier).Count > 1)
            {
                dataType = TypeOfData.AlphaNumericSpecial;
                // Every single quote is removed, including ones inside the value, so "'O'Neil'"
                // becomes "ONeil".
                qualifier = qualifier.Replace("'", ""); // strip and ' before we set the value
            }
            else
            {
                int i;
                // Checks go from narrowest to widest: "12" is Numeric, "12.5" is Currency, a date
                // string is Date, and anything else stays AlphaNumericSpecial.
                if (int.TryParse(qualifier, out i)) dataType = TypeOfData.Numeric;
                else
                {
                    decimal d;
                    if (decimal.TryParse(qualifier, out d)) dataType = TypeOfData.Currency;
                    else
                    {
                        DateTime dt;
                        // Date detection here uses DateTime under the current culture, while
                        // IsExpressionValid checks dates with UniversalDateTime, so the two may
                        // not agree on the same text.
                        if (DateTime.TryParse(qualifier, out dt)) dataType = TypeOfData.Date;
                    }
                }
            }

            return new PredicateExpression(variable, op, qualifier, dataType);
        }


        #endregion

    }

}
