/*
 * Represents one token of a boolean filter expression held in configuration. A token is either a
 * comparison (a variable, an operator, a qualifier and a data type) or a connector or bracket
 * chosen by InstanceName. ToString renders each kind of token so that concatenating the tokens of
 * a collection in order yields readable expression text. None of the five attributes is marked
 * required.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace RalmeNex.Configuration
{
	// http://msdn.microsoft.com/library/en-us/cpref/html/frlrfsystemConfigurationConfigurationPropertyClassHelpTopic.asp
	public class PredicateExpressionConfigurationElement : ConfigurationElement
	{
		private static ConfigurationProperty _instance;
		private static ConfigurationProperty _op;
		private static ConfigurationProperty _variable;
		private static ConfigurationProperty _variableType;
		private static ConfigurationProperty _qualifier;

		private static ConfigurationPropertyCollection _props;

		/// <summary>
		/// These attribute-name constants feed both the static descriptors and the
		/// ConfigurationProperty attributes, so the two always use the same names.
		/// </summary>
		private const string InstanceAttr = "instanceName";
		private const string VariableAttr = "variable";
		private const string OperatorAttr = "op";
		private const string QualifierAttr = "qualifier";
		private const string TypeAttr = "variableType";

		static PredicateExpressionConfigurationElement()
		{
			// initialize the configuration properties
			_instance = new ConfigurationProperty(PredicateExpressionConfigurationElement.InstanceAttr, typeof(InstanceNames));
			// Descriptors are built with only a name and type, with no default and no options.
			_op = new ConfigurationProperty(PredicateExpressionConfigurationElement.OperatorAttr, typeof(PredicateOperators));
			_variable = new ConfigurationProperty(PredicateExpressionConfigurationElement.VariableAttr, typeof(string));
			_variableType = new ConfigurationProperty(PredicateExpressionConfigurationElement.TypeAttr, typeof(TypeOfData));
			_qualifier = new ConfigurationProperty(PredicateExpressionConfigurationElement.QualifierAttr, typeof(string));

			// initialize the property collection
			_props = new ConfigurationPropertyCollection();
			_props.Add(_instance);
			_props.Add(_variable);
			_props.Add(_op);
			_props.Add(_variableType);
			_props.Add(_qualifier);
		}

		/// <summary>
		/// None marks a comparison token; the other values mark the logical connectors And and Or
		/// or an opening or closing parenthesis, and for these the comparison fields are ignored by
		/// ToString.
		/// </summary>
		public enum InstanceNames
		{
			None,
			And,
			Or,
			BeginPrecedence,
			EndPrecedence
		}

		[ConfigurationProperty(PredicateExpressionConfigurationElement.InstanceAttr, IsRequired = false)]
		public InstanceNames InstanceName
		{
			get
			{
				return ((InstanceNames)this[PredicateExpressionConfigurationElement._instance]);
			}
			set
			{
				this[PredicateExpressionConfigurationElement._instance] = value;
			}
		}

		[ConfigurationProperty(PredicateExpressionConfigurationElement.OperatorAttr, IsRequired = false)]
		public PredicateOperators Operator
		{
			get
			{
				return ((PredicateOperators)this[PredicateExpressionConfigurationElement._op]);
			}
			set
			{
				this[PredicateExpressionConfigurationElement._op] = value;
			}
		}

		[ConfigurationProperty(PredicateExpressionConfigurationElement.VariableAttr)]
		public string Variable
		{
			get
			{
				return ((string)this[PredicateExpressionConfigurationElement._variable]);
			}
			set
			{
				this[PredicateExpressionConfigurationElement._variable] = value;
			}
		}

		[ConfigurationProperty(PredicateExpressionConfigurationElement.TypeAttr)]
		public TypeOfData VariableType
		{
			get
			{
				return ((TypeOfData)this[PredicateExpressionConfigurationElement._variableType]);
			}
			set
			{
				this[PredicateExpressionConfigurationElement._variableType] = value;
			}
		}

		[ConfigurationProperty(PredicateExpressionConfigurationElement.QualifierAttr)]
		public string Qualifier
		{
			get
			{
				return ((string)this[PredicateExpressionConfigurationElement._qualifier]);
			}
			set
			{
				this[PredicateExpressionConfigurationElement._qualifier] = value;
			}
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return (PredicateExpressionConfigurationElement._props);
			}
		}

		public override string ToString()
		{
			// A comparison renders as "[Variable Operator 'Qualifier' {VariableType}]", where the
			// doubled braces in the format emit literal braces; for example, variable Age with
			// qualifier 30 gives "[Age <op> '30' {<type>}]", with the operator and type names
			// filled in.
			if (this.InstanceName == InstanceNames.None)
				return (string.Format("[{0} {1} '{2}' {{{3}}}]", Variable, Operator.ToString(), Qualifier, VariableType.ToString()));
			else
			{
				// Brackets carry a space on their outer side only, so a joined expression reads
				// "... (" followed by "[...]" and then ") ".
				switch (this.InstanceName)
				{
					case InstanceNames.BeginPrecedence:
						return " (";
					case InstanceNames.EndPrecedence:
						return ") ";
				}
				// And and Or reach this line and are padded on both sides, for example " And ",
				// which separates the adjacent bracketed comparisons.
				return (string.Format(" {0} ", this.InstanceName));
			}
		}
	}
}
