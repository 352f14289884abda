/*
 * Models one application/category pair and the configuration settings that belong to it, keeping
 * its values as named attributes on the WELROZOAutoKeyedBase it derives from. Construction runs
 * init, which creates the settings collection and listens for additions so each added setting is
 * pointed back at this category. Assigning Configuration later passes the owning configuration
 * down to that collection. Setting lookups and ChangeSetting hand the settings collection the
 * current Application and Category values. Validation, XML reading and writing, cloning and
 * copying each handle the category's own attributes first and then its settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace RalmeNex.Configuration
{
    using Diagnostic = System.Diagnostics.Debug;
    using RalmeNex.Diagnostics.Timing;
    using static RalmeNex.Utilities;
    using RalmeNex.Validation;

    /// <summary>
    /// XmlSchemaProvider names the static GetSchema method below, which XmlSerializer calls to get
    /// this type's schema from the embedded Configuration.xsd.
    /// </summary>
    [Serializable]
    [XmlSchemaProvider("GetSchema")]
    public class ApplicationCategory : WELROZOAutoKeyedBase
    {
        /// <summary>
        /// Attribute keys for this category. The properties use these names as keys into
        /// _attributes, and AttributeNames returns them as strings in declaration order: ID,
        /// Application, Category, Description, Deleted.
        /// </summary>
        public enum AttributeName
        {
            ID = 0,
            Application,
            Category,
            Description,
            Deleted
        }

        //--------------------------------------------------
        // public
        //--------------------------------------------------
        //=================================================================================================
        #region --==** constructors and statics **==--
        //=================================================================================================

        static ApplicationCategory()
        {
            // Runs once for the type, so the rules below are registered against
            // ApplicationCategory as a whole rather than against each object.
            System.Type t = typeof(ApplicationCategory);

            // Application and Category both get the IsNotNullOrEmptyString rule. init stores
            // string.Empty in both, so a category made without names holds empty values here until
            // they are assigned.
            Validator.AddValidationRule(t,
                new ValidationHandler(CommonValidation.IsNotNullOrEmptyString),
                new ValidationArgs(AttributeName.Application.ToString()));

            Validator.AddValidationRule(t,
                new ValidationHandler(CommonValidation.IsNotNullOrEmptyString),
                new ValidationArgs(AttributeName.Category.ToString()));
        }

        //------------------------------------------------------------------------------------
        public ApplicationCategory()
            : this(null)
        {
        }

        //------------------------------------------------------------------------------------
        public ApplicationCategory(Configuration config)
        {
            // init leaves _configuration null, so the new settings collection has no
            // configuration. It gets one when the Configuration property is assigned, which
            // Configuration does when the category is added to its ApplicationCategories.
            init();
        }

        //------------------------------------------------------------------------------------
        public ApplicationCategory(string application, string category)
        {
            // init adds the attribute entries that the Application and Category setters write
            // into, so it has to run before these assignments.
            init();
            this.Application = application;
            this.Category = category;
        }

        #endregion --==** constructors and statics **==--
        //=================================================================================================
        #region --==** methods **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public void ChangeSetting(string settingName, int? locationID, string group,
            string user, string value)
        {
            // Delegates to the settings collection, with this category's Application and Category
            // filling the first two keys. By contrast, Configuration.ChangeSetting passes null for
            // the category.
            this.Settings.ChangeSetting(this.Application,
                this.Category, settingName, locationID, group, user, value);
        }

        #endregion --==** methods **==--
        //=================================================================================================
        #region --==** properties **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public ConfigurationSetting this[string name]
        {
            get
            {
                // The lookup key is the current Application and Category plus the given name, so
                // changing Application or Category changes which setting the same name reaches.
                return this.Settings[this.Application, this.Category, name];
            }

            set
            {
                // The setter first checks whether a setting already exists under this key. If one
                // does, it is replaced through the settings indexer. Otherwise value is appended,
                // and the ItemAdded handler then sets value.ApplicationCategory to this category.
                ConfigurationSetting current = this.Settings[this.Application, this.Category, name];

                if (current != null)
                {
                    this.Settings[this.Application, this.Category, name] = value;
                }
                else
                {
                    _settings.Add(value);
                }
            }
        }

        //------------------------------------------------------------------------------------
        public string Application
        {
            get
            {
                // Attribute values are stored as objects: null maps to null and anything else goes
                // through Convert.ToString. A category whose Application was never assigned
                // therefore returns string.Empty from init rather than null.
                return (_attributes[AttributeName.Application.ToString()].Value == null)
                    ? null : Convert.ToString(_attributes[AttributeName.Application.ToString()].Value);
            }

            set
            {
                _attributes[AttributeName.Application.ToString()].Value = value;
            }
        }

        //------------------------------------------------------------------------------------
        public string Category
        {
            get
            {
                return (_attributes[AttributeName.Category.ToString()].Value == null)
                    ? null : Convert.ToString(_attributes[AttributeName.Category.ToString()].Value);
            }

            set
            {
                _attributes[AttributeName.Category.ToString()].Value = value;
            }
        }

        //------------------------------------------------------------------------------------
        public string Description
        {
            get
            {
                return (_attributes[AttributeName.Description.ToString()].Value == null)
                    ? null : Convert.ToString(_attributes[AttributeName.Description.ToString()].Value);
            }

            set
            {
                _attributes[AttributeName.Description.ToString()].Value = value;
            }
        }

        //------------------------------------------------------------------------------------
        public ConfigurationSettings Settings
        {
            get { return _settings; }
            // Private, so only OnClone and Copy replace the collection. The new collection is
            // bound to this category and to its current Configuration, so it picks up whatever
            // configuration is set at the moment of assignment.
            private set
            {
                if (value == null) throw new ArgumentNullException("value");
                _settings = value;
                _settings.Configuration = this.Configuration;
                _settings.Category = this;
            }
        }

        //------------------------------------------------------------------------------------
        ConfigurationSettings _settings = null;
        /// <summary>
        /// Gets and sets the Configuration object to which this category belongs
        /// </summary>
        public Configuration Configuration
        {
            get { return _configuration; }
            set
            {
                // The timing scope wraps the whole setter. Assigning the same instance again does
                // nothing, so the trace line and the push down to _settings happen only on an
                // actual change.
                using (new TimingScope("set_ApplicationCategory.Configuration"))
                {
                    if (!object.ReferenceEquals(value, _configuration))
                    {
                        if (Configuration.DebugTrace)
                        {
                            Diagnostic.WriteLine(string.Format("Updating Configuration reference to [{0}] for ApplicationCategory [{1}]",
                                value == null ? "<null>" : value.Name, this.Category));
                        }

                        _configuration = value;
                        // Keeps the settings collection pointed at the same configuration as the
                        // category itself.
                        _settings.Configuration = value;
                    }
                }
            }
        }
        /// <summary>
        /// Null until the Configuration setter runs. Configuration's ItemAdded handler assigns it
        /// when the category is added to that configuration's ApplicationCategories.
        /// </summary>
        Configuration _configuration = null;

        //------------------------------------------------------------------------------------
        public override bool IsValid
        {
            get
            {
                // Both the category's own rules and the whole settings collection must pass.
                // BrokenRules below lists failures from the same two sources.
                return base.IsValid && _settings.IsValid;
            }
        }

        //------------------------------------------------------------------------------------
        public override ReadOnlyValidationRules BrokenRules
        {
            get
            {
                List<ValidationRule> rules = new List<ValidationRule>();
                rules.AddRange(base.BrokenRules);

                // Reports this category's own broken rules and those of every setting in it.
                foreach (ConfigurationSetting setting in _settings)
                {
                    rules.AddRange(setting.BrokenRules);
                }

                return new ReadOnlyValidationRules(rules);
            }
        }

        //------------------------------------------------------------------------------------
        public void VisitSettings(Action<ConfigurationSetting> callout)
        {
            // Calls callout once for each setting, in collection order.
            // Configuration.VisitSettings calls this for each of its categories after visiting its
            // own settings.
            foreach (ConfigurationSetting setting in this.Settings)
            {
                callout(setting);
            }
        }

        #endregion --==** properties **==--
        //=================================================================================================
        #region --==** protected **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        private void init()
        {
            // _configuration is still null during construction, so the collection starts with no
            // configuration; the Configuration setter fills it in later.
            _settings = new ConfigurationSettings(_configuration, this);
            // List-change events must be raised for the ItemAdded handler below to run and set
            // each added setting's back-reference.
            _settings.RaiseListChangedEvents = true;
            _settings.ListChanged += new ListChangedEventHandler(_settings_ListChanged);
            // Application, Category and Description start as string.Empty, so their getters return
            // empty strings rather than null on a fresh instance.
            _attributes.Add(AttributeName.Application.ToString(), string.Empty);
            _attributes.Add(AttributeName.Category.ToString(), string.Empty);
            _attributes.Add(AttributeName.Description.ToString(), string.Empty);
        }

        //------------------------------------------------------------------------------------
        private void _settings_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions are handled. The new item is read at e.NewIndex and pointed back at
            // this category; other change types leave the setting untouched.
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                ConfigurationSetting setting = _settings[e.NewIndex];
                if (setting != null)
                    setting.ApplicationCategory = this;
            }
        }

        //------------------------------------------------------------------------------------
        public override string[] AttributeNames
        {
            // Enum.GetNames returns all five AttributeName names in declaration order, ID and
            // Deleted included.
            get { return System.Enum.GetNames(typeof(AttributeName)); }
        }

        //------------------------------------------------------------------------------------
        protected override void AddValidationRules()
        {
        }

        //------------------------------------------------------------------------------------
        public override string FriendlyName
        {
            get
            {
                // Dotted display name: Application "Billing" and Category "Email" give
                // "Billing.Email", and with both still empty the result is ".".
                return this.Application + "." + this.Category;
            }
        }

        //------------------------------------------------------------------------------------
        public override string ToString()
        {
            return this.FriendlyName;
        }

        //------------------------------------------------------------------------------------
        public override string KeyColumn { get { return AttributeName.ID.ToString(); } }

        //------------------------------------------------------------------------------------
        protected override WELROZOClassBase OnClone(bool pristineCopy)
        {
            // The copy starts from the parameterless constructor, so it has no Configuration. The
            // Settings setter below therefore binds the cloned settings to a null configuration
            // and to copy.
            ApplicationCategory copy = new ApplicationCategory();

            copy.Application = this.Application;
            copy.Category = this.Category;
            copy.Settings = this.Settings.Clone();
            copy.Settings.Category = copy;
            copy.Description = this.Description;

            // A pristine copy, or a copy of a category that IsNew, does not take this category's
            // ID; in every other case the ID is carried over.
            if (!pristineCopy && !IsNew)
            {
                copy.SetID(this.ID);
            }

            return copy;
        }

        //------------------------------------------------------------------------------------
        protected override void OnWriteXml(XmlWriter writer)
        {
            // Base attributes are written first and the settings after them. OnReadXml reads in
            // that same order, so the two methods must change together.
            base.OnWriteXml(writer);

            // =========================================================
            // settings
            // =========================================================
            _settings.WriteXml(writer);

        }

        //------------------------------------------------------------------------------------
        protected override void OnReadXml(XmlReader reader)
        {
            base.OnReadXml(reader);

            // =========================================================
            // settings
            // =========================================================
            _settings.ReadXml(reader);
        }

        //------------------------------------------------------------------------------------
        protected override void OnSuppressValidationChanged()
        {
            // The flag is pushed to the settings before the base handler runs, so the collection
            // matches the category's validation state.
            this.Settings.SuppressValidation = this.SuppressValidation;
            base.OnSuppressValidationChanged();
        }

        #endregion --==** protected **==--
        //=================================================================================================
        #region --==** internal and static **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public static ApplicationCategory Copy(ApplicationCategory category, Configuration config)
        {
            // A null category gives null rather than throwing.
            if (category == null)
                return null;

            if (Configuration.DebugTrace)
            {
                Diagnostic.WriteLine(string.Format("ApplicationCategory.Copy( {0}, {1} )",
                    (category == null) ? "<null>" : category.Category,
                    (config == null) ? "<null>" : config.Name));
            }

            using (new TimingScope("ApplicationCategory.Copy"))
            {
                ApplicationCategory copy = new ApplicationCategory();
                // Validation is suppressed while attributes and settings are filled in one by one.
                copy.SuppressValidation = true;

                copy.Application = category.Application;
                copy.Description = category.Description;
                copy.Category = category.Category;
                // Unlike OnClone, Copy always keeps the source ID.
                copy.SetID(category.ID);

                // Configuration is assigned before Settings so that the Settings setter binds the
                // copied collection to config.
                copy.Configuration = config;
                copy.Settings = ConfigurationSettings.Copy(category.Settings, config, copy);

                // Validation is turned back on only when there is no config or config is not
                // suppressing validation itself. Under a suppressing config the copy stays
                // suppressed until its flag is reset from outside.
                if (config == null || !config.SuppressValidation)
                    copy.SuppressValidation = false;

                return copy;
            }
        }

        public static System.Xml.Schema.XmlSchemaComplexType GetSchema(System.Xml.Schema.XmlSchemaSet schemaSet)
        {
            if (schemaSet == null)
                throw new ArgumentNullException("schemaSet");

            // Reflection yields the declaring type, ApplicationCategory, whose name selects the
            // complex type in the embedded Configuration.xsd. The loaded schema is then added to
            // schemaSet, which SchemaHelpers.GetSchema also receives by ref.
            System.Type t = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
            System.Xml.Schema.XmlSchema schema = SchemaHelpers.GetSchema(t.Assembly, "RalmeNex.Configuration.Configuration.xsd", ref schemaSet);
            System.Xml.Schema.XmlSchemaComplexType type = SchemaHelpers.GetComplexType(schema, t.Name);
            schemaSet.Add(schema);

            return type;
        }

        #endregion --==** internal and static **==--
    }
}
