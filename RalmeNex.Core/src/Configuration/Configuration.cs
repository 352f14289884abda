/*
 * Models a named configuration for an application. It holds a collection of configuration-level
 * settings plus a collection of ApplicationCategory objects, each with settings of its own. init
 * creates both collections bound to this instance and listens for category additions, so each
 * added category is given this configuration, which then flows down to that category's settings.
 * The indexers find settings either directly in the configuration-level collection or through the
 * category that matches the current Application. Copy and OnClone build deep copies; Copy
 * suppresses validation while it fills the copy in, then turns validation back on and commits.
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

    [Serializable]
    [XmlSchemaProvider("GetSchema")]
    public class Configuration : WELROZOAutoKeyedBase
    {
        /// <summary>
        /// Static flag checked before each Diagnostic.WriteLine trace in this class and in
        /// ApplicationCategory; because it is readonly and false, those traces stay off.
        /// </summary>
        public static readonly bool DebugTrace = false;

        /// <summary>
        /// Attribute keys in declaration order, which AttributeNames returns as ID, Name,
        /// Description, Application, Deleted.
        /// </summary>
        public enum AttributeName
        {
            ID = 0,
            Name,
            Description,
            Application,
            Deleted
        }

        /// <summary>
        /// Composite format that joins two parts with a dot: "Billing" and "Email" give
        /// "Billing.Email".
        /// </summary>
        const string AppCategoryKeyFormat = "{0}.{1}";


        static Configuration()
        {
            // Registered once for the type. Name gets the IsNotNullOrEmptyString rule, and init
            // leaves Name as string.Empty until a name is assigned.
            Validator.AddValidationRule(typeof(Configuration),
                new ValidationHandler(CommonValidation.IsNotNullOrEmptyString),
                new ValidationArgs(AttributeName.Name.ToString()));
        }

        //------------------------------------------------------------------------------------
        /// <summary>
        /// Creates a deep copy of the specified configuration object that keeps its ID.
        /// </summary>
        /// <param name="config">An instance of a Configuration object</param>
        public static Configuration Copy(Configuration config)
        {
            // A null source gives null. Otherwise the result is always a new instance, never the
            // source object.
            if (config == null)
                return null;

            if (DebugTrace)
            {
                Diagnostic.WriteLine(string.Format("Configuration.Copy( {0} )", config.Name));
            }

            // TimingScope.Create returns a handle kept as ts, so a timing mark can be set after
            // the commit below.
            using (TimingScope ts = TimingScope.Create("Configuration.Copy"))
            {

                // The constructor runs init, creating empty collections that the copied
                // collections below then replace.
                Configuration copy = new Configuration(config.Name);
                copy.SuppressValidation = true;

                // work around the implementation of clone so that we don't get a new ID
                // on capiton as well
                copy.SetID(config.ID);

                // Attributes are copied first. Next come the configuration-level settings, which
                // have no category (the null third argument), and then the categories, all bound
                // to copy while validation is still suppressed.
                copy.Application = config.Application;
                copy.Description = config.Description;

                // settings
                copy.Settings = ConfigurationSettings.Copy(config.Settings, copy, null);

                // application categories
                copy.ApplicationCategories = ApplicationCategories.Copy(config.ApplicationCategories, copy);

                // DONE
                copy.SuppressValidation = false;
                // Commit runs after validation is switched back on. Setting SuppressValidation to
                // false also pushes the flag to both collections through
                // OnSuppressValidationChanged.
                copy.Commit();

                // Records a timing mark within the scope once the commit has returned.
                ts.SetMark("copy.Commit() complete.");

                return copy;
            }
        }

        //--------------------------------------------------
        // public
        //--------------------------------------------------
        //=================================================================================================
        #region --==** constructors and statics **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public Configuration()
        {
            // init builds the collections and attribute entries that the other members rely on, so
            // both constructors call it first.
            init();
        }

        //------------------------------------------------------------------------------------
        public Configuration(string name)
        {
            init();
            this.Name = name;
        }

        #endregion --==** constructors and statics **==--
        //=================================================================================================
        #region --==** methods **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public void ChangeSetting(string settingName, int? locationID, string group,
            string user, string value)
        {
            // A configuration-level change: the category argument is null, whereas
            // ApplicationCategory.ChangeSetting passes its own Category.
            this.Settings.ChangeSetting(this.Application, null,
                settingName, locationID, group, user, value);
        }

        #endregion --==** methods **==--
        //=================================================================================================
        #region --==** properties **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public string Name
        {
            get
            {
                // The stored value is an object: null stays null, and anything else goes through
                // Convert.ToString. A configuration with no name assigned therefore returns
                // string.Empty from init.
                return (_attributes[AttributeName.Name.ToString()].Value == null)
                    ? null : Convert.ToString(_attributes[AttributeName.Name.ToString()].Value);
            }

            set
            {
                _attributes[AttributeName.Name.ToString()].Value = value;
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
        public string Application
        {
            get
            {
                return (_attributes[AttributeName.Application.ToString()].Value == null)
                    ? null : Convert.ToString(_attributes[AttributeName.Application.ToString()].Value);
            }

            set
            {
                _attributes[AttributeName.Application.ToString()].Value = value;
            }
        }

        //------------------------------------------------------------------------------------
        public override bool IsValid
        {
            get
            {
                // The configuration's own rules and the category collection must both pass.
                return base.IsValid && _appCategories.IsValid;
            }
        }

        //------------------------------------------------------------------------------------
        public override ReadOnlyValidationRules BrokenRules
        {
            get
            {
                // Category failures are listed first, and each category's BrokenRules already
                // includes its settings' failures. This configuration's own rules come last.
                List<ValidationRule> rules = new List<ValidationRule>();

                foreach (ApplicationCategory category in _appCategories)
                {
                    rules.AddRange(category.BrokenRules);
                }

                rules.AddRange(base.BrokenRules);
                return new ReadOnlyValidationRules(rules);
            }
        }

        //------------------------------------------------------------------------------------
        ApplicationCategories _appCategories = null;
        public ApplicationCategories ApplicationCategories
        {
            get { return _appCategories; }
            // Private, so only Copy and OnClone replace the collection. This setter does not bind
            // the new collection; OnClone assigns its Configuration afterwards, and Copy passes
            // the owner into ApplicationCategories.Copy.
            private set
            {
                if (value == null) throw new ArgumentNullException("value");
                _appCategories = value;
            }
        }

        //------------------------------------------------------------------------------------
        ConfigurationSettings _settings = null;
        public ConfigurationSettings Settings
        {
            get { return _settings; }
            // Public, and it rejects only null. The assigned collection keeps whatever
            // Configuration and category it already carries.
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _settings = value;
            }
        }

        public ConfigurationSetting this[string settingName]
        {
            get
            {
                // Linear scan of the configuration-level settings only. It returns the first
                // setting whose Name equals settingName, or null when none does; category settings
                // are reached through the two-argument indexer.
                foreach (ConfigurationSetting setting in _settings)
                {
                    if (setting.Name.Equals(settingName))
                        return setting;
                }

                return null;
            }

            set
            {
                // An existing entry is found by name first. If one is found, the replacement goes
                // through the settings indexer keyed by Application and settingName; otherwise
                // value is appended as a new setting.
                ConfigurationSetting current = null;

                foreach (ConfigurationSetting setting in _settings)
                {
                    if (setting.Name == settingName)
                    {
                        current = setting;
                        break;
                    }
                }

                if (current != null)
                {
                    _settings[this.Application, settingName] = value;
                }
                else
                {
                    _settings.Add(value);
                }
            }
        }

        //------------------------------------------------------------------------------------
        public ConfigurationSetting this[string category, string settingName]
        {
            get
            {
                ConfigurationSetting setting = null;
                // The category is looked up under the current Application. A missing category
                // gives a null setting rather than an exception.
                ApplicationCategory appCat = this.ApplicationCategories[this.Application, category];

                if (appCat != null)
                {
                    setting = appCat[settingName];
                }

                return setting;
            }

            set
            {
                // When no category exists for this Application and category name, a new one is
                // created, given value, and then added. Adding it raises ItemAdded, which assigns
                // this configuration to the category and so to its settings. settingName is used
                // only when the category already exists.
                ApplicationCategory appCat = this.ApplicationCategories[this.Application, category];
                if (appCat == null)
                {
                    appCat = new ApplicationCategory(this.Application, category);
                    appCat.Settings.Add(value);
                    this.ApplicationCategories.Add(appCat);
                }
                else
                {
                    appCat[settingName] = value;
                }
            }
        }

        #endregion --==** properties **==--
        //=================================================================================================
        #region --==** protected **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        private void init()
        {
            // The category collection is bound to this instance and raises list events so the
            // handler below can attach each added category. The settings collection is created
            // last, with this configuration and no category.
            _appCategories = new ApplicationCategories(this);
            _appCategories.RaiseListChangedEvents = true;
            _appCategories.ListChanged += new ListChangedEventHandler(_appCategories_ListChanged);
            _attributes.Add(AttributeName.Name.ToString(), string.Empty);
            _attributes.Add(AttributeName.Description.ToString(), string.Empty);
            _attributes.Add(AttributeName.Application.ToString(), string.Empty);
            _settings = new ConfigurationSettings(this, null);
        }

        //------------------------------------------------------------------------------------
        private void _appCategories_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions are handled. The category at e.NewIndex gets this configuration, and
            // its Configuration setter passes it on to the category's settings.
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                ApplicationCategory category = _appCategories[e.NewIndex];
                if (category != null)
                    category.Configuration = this;
            }
        }

        //------------------------------------------------------------------------------------
        public override string[] AttributeNames
        {
            // All five AttributeName names, in declaration order.
            get { return System.Enum.GetNames(typeof(AttributeName)); }
        }

        //------------------------------------------------------------------------------------
        public override string FriendlyName
        {
            get
            {
                // The display name is just Name, which ToString also returns.
                return Name;
            }
        }

        //------------------------------------------------------------------------------------
        protected override void AddValidationRules()
        {
        }

        //------------------------------------------------------------------------------------
        public override string ToString()
        {
            return this.FriendlyName;
        }

        //------------------------------------------------------------------------------------
        public override string KeyColumn { get { return AttributeName.ID.ToString(); } }

        //------------------------------------------------------------------------------------
        /// <summary>
        /// Creates a deep copy of this Configuration instance.
        /// </summary>
        protected override WELROZOClassBase OnClone(bool pristineCopy)
        {
            // Built with the parameterless constructor. Each cloned collection is then pointed at
            // copy explicitly, because the setters here do not bind it.
            Configuration copy = new Configuration();

            copy.Application = this.Application;
            // Only the category clone receives pristineCopy; the settings are cloned with Clone()
            // and no flag.
            copy.ApplicationCategories = this.ApplicationCategories.Clone((pristineCopy));
            copy.ApplicationCategories.Configuration = copy;
            copy.Settings = this.Settings.Clone();
            copy.Settings.Configuration = copy;
            copy.Description = this.Description;
            copy.Name = this.Name;

            // The source ID is carried over only for a non-pristine copy of a configuration that
            // is not IsNew. Copy, by contrast, always keeps the ID.
            if (!pristineCopy && !IsNew)
            {
                copy.SetID(this.ID);
            }

            return copy;
        }

        //------------------------------------------------------------------------------------
        protected override void OnWriteXml(XmlWriter writer)
        {
            // Write order is attributes, then categories, then settings. OnReadXml reads in the
            // same order, so the two methods must be kept in step.
            base.OnWriteXml(writer);

            // =========================================================
            // application categories
            // =========================================================
            _appCategories.WriteXml(writer);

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
            // application categories
            // =========================================================
            _appCategories.ReadXml(reader);

            // =========================================================
            // settings
            // =========================================================
            _settings.ReadXml(reader);
        }

        //------------------------------------------------------------------------------------
        protected override void OnSuppressValidationChanged()
        {
            // The flag goes to both child collections before the base handler runs, so when Copy
            // turns validation back on, it is turned back on in the collections too.
            this.Settings.SuppressValidation = this.SuppressValidation;
            this.ApplicationCategories.SuppressValidation = this.SuppressValidation;
            base.OnSuppressValidationChanged();
        }

        //------------------------------------------------------------------------------------
        public void VisitSettings(Action<ConfigurationSetting> callout)
        {
            // Configuration-level settings are visited first, then each category's settings in
            // collection order.
            foreach (ConfigurationSetting setting in this.Settings)
            {
                callout(setting);
            }

            foreach (ApplicationCategory category in this.ApplicationCategories)
            {
                category.VisitSettings(callout);
            }
        }

        #endregion --==** protected **==--
        //=================================================================================================
        #region --==** internal and static **==--
        //=================================================================================================

        //------------------------------------------------------------------------------------
        public static System.Xml.Schema.XmlSchemaComplexType GetSchema(System.Xml.Schema.XmlSchemaSet schemaSet)
        {
            if (schemaSet == null)
                throw new ArgumentNullException("schemaSet");

            // Reflection yields the declaring type, Configuration, whose name selects the complex
            // type in the embedded Configuration.xsd. The loaded schema is then added to
            // schemaSet.
            System.Type t = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
            System.Xml.Schema.XmlSchema schema = SchemaHelpers.GetSchema(t.Assembly, "RalmeNex.Configuration.Configuration.xsd", ref schemaSet);
            System.Xml.Schema.XmlSchemaComplexType type = SchemaHelpers.GetComplexType(schema, t.Name);
            schemaSet.Add(schema);

            return type;
        }

        #endregion --==** internal and static **==--
    }
}
