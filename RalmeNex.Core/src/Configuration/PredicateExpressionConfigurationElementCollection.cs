/*
 * Holds the ordered list of predicate expression tokens read from repeated "Expression" child
 * elements. Elements are keyed by their position rather than by an attribute, so identical tokens
 * can appear more than once. ToString joins each token's text in collection order to produce the
 * whole expression.
 */
using System.Configuration;
using System.Text;

namespace RalmeNex.Configuration
{
	// Http://msdn.microsoft.com/library/en-us/cpref/html/frlrfsystemConfigurationConfigurationPropertyClassHelpTopic.asp
	[ConfigurationCollection(typeof(PredicateExpressionConfigurationElement), AddItemName = "Expression", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	public class PredicateExpressionConfigurationElementCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// The collection element itself declares no attributes, so this collection is left empty.
		/// </summary>
		private static ConfigurationPropertyCollection _props;

		public PredicateExpressionConfigurationElementCollection() {}

		// perform static initialization
		static PredicateExpressionConfigurationElementCollection()
		{
			_props = new ConfigurationPropertyCollection();
		}

		protected override string ElementName
		{
			get
			{
				return ("Expression");
			}
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get { return (_props); }
		}

		public override ConfigurationElementCollectionType CollectionType
		{
			get
			{
				return (ConfigurationElementCollectionType.BasicMap);
			}
		}

		public PredicateExpressionConfigurationElement this[int index]
		{
			get
			{
				return (PredicateExpressionConfigurationElement)this.BaseGet(index);
			}
			set
			{
				// Replacing a slot first removes the element already there, then inserts the new
				// one at the same position; an index equal to Count simply appends.
				if (index < this.Count && this.BaseGet(index) != null)
					this.BaseRemoveAt(index);

				this.BaseAdd(index, value);
			}
		}

		public new PredicateExpressionConfigurationElement this[string name]
		{
			get
			{
				return ((PredicateExpressionConfigurationElement)this.BaseGet(name));
			}
		}

		/// <summary>
		/// Called by the configuration system once for each "Expression" element it reads, before
		/// that element's attributes are loaded.
		/// </summary>
		protected override ConfigurationElement CreateNewElement()
		{
			return new PredicateExpressionConfigurationElement();
		}

		/// <summary>
		/// The key is the element's current position, found by reference; an element not yet in the
		/// collection gets the next free position, Count, so each new element gets its own key.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			for (int i = 0; i < this.Count; i++)
			{
				if (element == this[i]) return (i);
			}

			return (this.Count);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			// Enumeration follows position order, which is the order the tokens appeared in the
			// configuration file.
			foreach (PredicateExpressionConfigurationElement el in this)
			{
				sb.Append(el.ToString());
			}

			return (sb.ToString());
		}
	}
}
