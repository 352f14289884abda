using System;
using System.Linq;

// Xml-related namespaces
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace RalmeNex.Configuration
{
	/// <summary>
	/// A collection of ApplicationCategory entries, each kept bound to the Configuration that owns
	/// the collection. Serialization uses the schema type that GetSchema supplies.
	/// </summary>
	[Serializable()]
	[XmlSchemaProvider("GetSchema")]
	public class ApplicationCategories : RalmeNex.Collections.WELROZOClassBaseCollection<ApplicationCategory>, ICloneable
	{
		private Configuration _config = null;

		public ApplicationCategories(Configuration config)
		{
			_config = config;
		}

		public Configuration Configuration
		{
			get { return _config; }
			internal set
			{
				using (Diagnostics.Timing.TimingScope ts = Diagnostics.Timing.TimingScope.Create("set_ApplicationCategories.Configuration")) {
					// An unchanged reference does nothing, so children are not reassigned and no
					// trace lines are written.
					if (!object.ReferenceEquals(value, _config)) {
						if (Configuration.DebugTrace) {
							System.Diagnostics.Debug.Indent();
							System.Diagnostics.Debug.WriteLine(String.Format("Updated Configuration reference to [{0}] for ApplicationCategories collection and {1} children", (value == null ? "<null>" : value.Name), this.Count));
						}
						_config = value;
						// Every child is given the new owner so children never point at a
						// different Configuration than their collection. A null value detaches all
						// of them.
						foreach (var child in this) {
							child.Configuration = _config;
						}
						if (Configuration.DebugTrace) System.Diagnostics.Debug.Unindent();
					}
				}
			}
		}

		/// <summary>
		/// Tests whether the collection contains a ApplicationCategory object with the specific application and category, using a case-insensitive comparison.
		/// </summary>
		/// <param name="application">The application name.</param>
		/// <param name="category">The category name.</param>
		/// <returns>True if the specified ApplicationCategory exists in the collection, otherwise false.</returns>
		/// <remarks>This method is case-insensitive.</remarks>
        public bool Contains(string application, string category)
		{
			// The default lookup is ordinal and ignores case, so "App" and "app" match.
			return Contains(application, category, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Tests whether the collection contains a ApplicationCategory object with the specific application and category, using a specified case-sensitivity.
		/// </summary>
		/// <param name="application">The Application name.</param>
		/// <param name="category">The Category name.</param>
		/// <param name="comparison">A flag that specifies how to compare the strings.</param>
		/// <returns>True if the specified ApplicationCategory exists in the collection, otherwise false.</returns>
		public bool Contains(string application, string category, StringComparison comparison)
		{
			// Only the application name is normalized. The category is compared as given, using
			// the same comparison.
			string normalizedApplication = Utilities.NormalizeApplicationName(application);
			foreach (ApplicationCategory item in this) {
				if (String.Compare(item.Application, normalizedApplication, comparison) == 0 && String.Compare(item.Category, category, comparison) == 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Gets or sets the ApplicationCategory object with the specific application and category, using a specified case-sensitivity.
		/// </summary>
		/// <param name="application">The Application name.</param>
		/// <param name="category">The Category name.</param>
		/// <param name="comparison">A flag that specifies how to compare the strings.</param>
		/// <returns>The matching ApplicationCategory, or null if none exists in the collection.</returns>
		public ApplicationCategory this[string application, string category, StringComparison comparison]
		{
			get
			{
				// Returns the first entry matching both names, or null when none matches.
				string normalizedApplication = Utilities.NormalizeApplicationName(application);
				foreach (ApplicationCategory item in this) {
					if (String.Compare(item.Application, normalizedApplication, comparison) == 0 && String.Compare(item.Category, category, comparison) == 0)
						return item;
				}
				return null;
			}
			set
			{
				string normalizedApplication = Utilities.NormalizeApplicationName(application);
				ApplicationCategory existing = null;
				foreach (ApplicationCategory item in this) {
					if (String.Compare(item.Application, normalizedApplication, comparison) == 0 && String.Compare(item.Category, category, comparison) == 0) {
						existing = item;
						break;
					}
				}
				if (existing != null) {
					int index = this.IndexOf(existing);
					this.RemoveAt(index);
					this.Insert(index, value);
				}
				else {
					this.Add(value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ApplicationCategory object with the specific application and category, using a case-insensitive comparison.
		/// </summary>
		/// <param name="application">The Application name.</param>
		/// <param name="category">The Category name.</param>
		/// <returns>The matching ApplicationCategory, or null if none exists in the collection.</returns>
		/// <remarks>This method is case-insensitive.</remarks>
		public ApplicationCategory this[string application, string category]
		{
			get
			{
				// Delegates to the three-argument indexer with an ordinal, case-insensitive
				// comparison.
				return this[application, category, StringComparison.OrdinalIgnoreCase];
			}
			set
			{
				this[application, category, StringComparison.OrdinalIgnoreCase] = value;
			}
		}

		public ApplicationCategory Get(int categoryId)
		{
			// Looks up by numeric ID rather than by name, and returns the first entry whose ID
			// equals categoryId.
			ApplicationCategory category = Find(c => c.ID == categoryId);
			return category;
		}

		/// <summary>
		/// Overloads the base InsertItem() method to ensure that the owning Configuration is properly set on each child element when it is added to the collection.
		/// </summary>
		protected override void InsertItem(int index, ApplicationCategory item)
		{
			if (Configuration.DebugTrace) {
				System.Diagnostics.Debug.WriteLine(String.Empty);
				System.Diagnostics.Debug.WriteLine(String.Format("Inserting Category [{2}.{0} ({1})]]", item.Category, item.ID, (item.Configuration == null ? "<null>" : item.Configuration.Name)));
			}
			base.InsertItem(index, item);
			// The base insert runs first, then the item is bound to this collection's owner. The
			// reference check skips the assignment when the item already points at the same owner.
			if (!object.ReferenceEquals(item.Configuration, _config))
				item.Configuration = _config;

			if (Configuration.DebugTrace) {
				System.Diagnostics.Debug.WriteLine(String.Format("   Inserted Category [{2}.{0} ({1})]]", item.Category, item.ID, (item.Configuration == null ? "<null>" : item.Configuration.Name)));
			}
		}

		protected override void RemoveItem(int index)
		{
			// Unbind the "Owner" reference before removing the object.
			this[index].Configuration = null;
			base.RemoveItem(index);
		}

		public ApplicationCategories Clone()
		{
			// The parameterless clone always requests a pristine copy of each child.
			return Clone(true);
		}

		public ApplicationCategories Clone(bool pristineCopy)
		{
			// The clone has no owning Configuration. Each cloned child goes through InsertItem,
			// which sets its Configuration to this null owner, so the clone is detached from any
			// configuration.
			ApplicationCategories cloned = new ApplicationCategories(null);
			foreach (ApplicationCategory category in this) {
				cloned.Add((ApplicationCategory)category.Clone(pristineCopy));
			}
			return cloned;
		}

		#region ICloneable Members

		/// <summary>
		/// The ICloneable version returns the same pristine, owner-less copy as Clone().
		/// </summary>
		object ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion

		/// <summary>
		/// Performs a deep copy of the specified <see cref="ApplicationCategories"/>  collection object and all of its children.
		/// </summary>
		/// <param name="categories">The value/list that should be copied.</param>
		/// <param name="config">The new "Owner" of the copied object.</param>
		/// <returns>A deeply-copied <see cref="ApplicationCategories"/> object with no references the the original instance.</returns>
		public static ApplicationCategories Copy(ApplicationCategories categories, Configuration config)
		{
			// A null source yields null rather than an empty collection.
			if (categories == null)
				return null;

			if (Configuration.DebugTrace) {
				System.Diagnostics.Debug.Indent();
				System.Diagnostics.Debug.WriteLine(String.Format("ApplicationCategories.Copy( {0} categories, {1} )", (categories == null ? 0 : categories.Count), (config == null ? "<null>" : config.Name)));
			}
			using (Diagnostics.Timing.TimingScope ts = Diagnostics.Timing.TimingScope.Create(String.Format("ApplicationCategories.Copy({0} categories)", (categories == null ? 0 : categories.Count)))) {
				// The copy is created with the new owner first, so every child added below is
				// bound to config by InsertItem.
				ApplicationCategories copy = new ApplicationCategories(config);
				// Validation stays off while the children are added, and is turned back on only
				// when the new owner does not itself suppress validation. If the owner suppresses
				// it, the copy stays suppressed.
				copy.SuppressValidation = true;
				ApplicationCategory childCopy = null;
				foreach (ApplicationCategory child in categories) {
					// Each child is deep-copied against the new owner, so no child is shared with
					// the source collection.
					childCopy = ApplicationCategory.Copy(child, config);
					copy.Add(childCopy);
				}

				System.Diagnostics.Debug.Unindent();

				if (config == null || !config.SuppressValidation)
					copy.SuppressValidation = false;
				ts.SetMark("copy.Commit() complete.");

				return copy;
			}
		}

		#region XML Schema

		public static XmlSchemaComplexType GetSchema(System.Xml.Schema.XmlSchemaSet schemaSet)
		{
			// The schema set is required because the loaded schema is added to it.
			if (schemaSet == null) throw new ArgumentNullException("schemaSet");

			// The declaring type is ApplicationCategories, so its name selects the matching
			// complex type in the embedded schema.
			Type thisType = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
			System.Xml.Schema.XmlSchema schema = Utilities.SchemaHelpers.GetSchema(thisType.Assembly, "RalmeNex.Configuration.Configuration.xsd", ref schemaSet);
			System.Xml.Schema.XmlSchemaComplexType schemaComplexType = Utilities.SchemaHelpers.GetComplexType(schema, thisType.Name);

			// The schema is added to the caller's set so that the returned complex type can be
			// resolved there.
			schemaSet.Add(schema);

			return schemaComplexType;
		}

		#endregion
	}
}
