/*
 * Provides an abstract base for typed configuration objects that copy settings out of a
 * Configuration or one of its application categories, keep them in a WELROZOAttributeStates store,
 * and write changed values back. Load runs LoadConfiguration, which fills the identity fields and
 * then calls OnLoadConfiguration, which feeds each stored setting to the derived OnLoadSetting.
 * Change events from the store are relayed through the On* methods, and clean or committed changes
 * also become PropertyChanged notifications that validate the named property. Commit and Discard
 * raise one IsDirty notification when the overall dirty state flips, and the XML methods move the
 * identity attributes and the store together.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ComponentModel;

using log4net;

using RalmeNex.Validation;
using RalmeNex.Collections;

namespace RalmeNex.Configuration.Typed
{
    /// <summary>
    /// Base for typed settings. Values live in WELROZOAttributeStates, which tracks dirty state.
    /// Derived classes supply the setting names, the validation rules and how each stored setting
    /// is loaded.
    /// </summary>
    [Serializable]
    public abstract class TypedConfiguration : IJSDState, IValidatable, IXmlSerializable, ITypedConfiguration, INotifyPropertyChanged
    {
        public enum ConfigurationType { Configuration, Category }
        public abstract ConfigurationType Type { get; }
        /// <summary>
        /// Names of the settings a derived class exposes; HasSetting checks the attribute store
        /// instead, not this array.
        /// </summary>
        public abstract string[] SettingNames { get; }

        /// <summary>
        /// Starts at DefaultID and keeps it until a load or ReadXml assigns an id.
        /// </summary>
        private int _id = DefaultID;
        private string _application = String.Empty;
        private string _name = String.Empty;
        private string _description = String.Empty;

        private bool _suppressValidation = false;
        /// <summary>
        /// Set only while Commit runs, so OnAttributeCommitted can tell a bulk commit from a single
        /// attribute committing on its own.
        /// </summary>
        private bool _committing = false;
        
        private Validator _validator = null;
        private static ILog _log = null;
        private WELROZOAttributeStates _attributes = null;
        public static readonly int DefaultID = -1;

        #region Constructor
        protected TypedConfiguration()
        {
            // The store's four events are relayed through the protected On* methods, so
            // subscribers see this object as the sender.
            _attributes = new WELROZOAttributeStates();
            _attributes.AttributeClean += new AttributeCleanHandler(_attributes_AttributeClean);
            _attributes.AttributeCommitted += new AttributeCommittedHandler(_attributes_AttributeCommitted);
            _attributes.AttributeDirty += new AttributeDirtyHandler(_attributes_AttributeDirty);
            _attributes.AttributeNotChanged += new AttributeNotChangedHandler(_attributes_AttributeNotChanged);

            // Called after the event wiring so the rules are in place before any load or change
            // can trigger validation.
            OnAddValidationRules();
        }
        #endregion

        #region Public Properties
        public int Id { get { return _id; } set { _id = value; } }
        public string Application { get { return _application; } set { _application = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Description { get { return _description; } set { _description = value; } }

        /// <summary>
        /// Turning suppression off runs a full validation through OnSuppressValidationChanged;
        /// turning it on runs nothing.
        /// </summary>
        public bool SuppressValidation
        {
            get { return _suppressValidation; }
            set
            {
                _suppressValidation = value;
                OnSuppressValidationChanged();
            }
        }

        public virtual string CategoryName { get { return string.Empty; } }
        #endregion

        #region Public Methods
        public bool HasSetting(string settingName)
        {
            return _attributes.ContainsKey(settingName);
        }
        #endregion Public Methods

        #region Protected Methods
        protected abstract void OnAddValidationRules();
        protected abstract void OnLoadSetting(ConfigurationSetting setting);
        protected virtual void OnReadXml(XmlReader reader) { }
        protected virtual void OnWriteXml(System.Xml.XmlWriter writer) { }

        protected virtual void OnSuppressValidationChanged()
        {
            if (!_suppressValidation)
                _validator.Validate();
        }

        #region Configuration LOAD/UPDATE
        /// <summary>
        /// For a Category, the category must exist for config.Application and CategoryName or the
        /// call throws; otherwise the top-level settings are used. Id, name and description are
        /// overwritten but not the application, and each setting is handed to OnLoadSetting in
        /// collection order. A null settings collection loads nothing.
        /// </summary>
        protected virtual void OnLoadConfiguration(Configuration config)
        {
            ConfigurationSettings settings = null;

            if (Type == TypedConfiguration.ConfigurationType.Category)
            {
                if (config.ApplicationCategories.Contains(config.Application, CategoryName))
                {
                    ApplicationCategory category = config.ApplicationCategories[config.Application, CategoryName];
                    settings = category.Settings;

                    _id = category.ID;
                    _name = category.Category;
                    _description = category.Description;
                }
                else
                {
                    throw new MissingTypedConfigurationElementException(config.Name, config.Application, CategoryName);
                }
            }
            else
            {
                settings = config.Settings;

                _id = config.ID;
                _name = config.Name;
                _description = config.Description;
            }

            if (settings != null)
            {
                foreach (ConfigurationSetting setting in settings)
                    OnLoadSetting(setting);
            }
        }

        /// <summary>
        /// Writes the attribute store back into config. A setting that already exists is
        /// overwritten only when its attribute is dirty, while a missing one is added with its
        /// current value whether or not it is dirty. For a Category whose category is absent,
        /// nothing is written and no error is raised.
        /// </summary>
        protected virtual void OnUpdateConfiguration(Configuration config)
        {
            if (Type == TypedConfiguration.ConfigurationType.Category)
            {
                if (config.ApplicationCategories.Contains(config.Application, CategoryName))
                {
                    ApplicationCategory category = config.ApplicationCategories[config.Application, CategoryName];

                    foreach (WELROZOAttributeState att in Attributes.Values)
                    {
                        if (category.Settings.Contains(config.Application, CategoryName, att.Name))
                        {
                            if (att.IsDirty)
                                category.Settings[config.Application, CategoryName, att.Name].Value = WELROZOAttributeState.NormalizeStringValue(att);
                        }
                        else
                        {
                            category.Settings.Add(new ConfigurationSetting(att.Name, WELROZOAttributeState.NormalizeStringValue(att), config));
                        }
                    }
                }
            }
            else
            {
                // Top-level settings are looked up with an empty category name, matching how they
                // are keyed in config.Settings.
                foreach (WELROZOAttributeState att in Attributes.Values)
                {
                    if (config.Settings.Contains(config.Application, String.Empty, att.Name))
                    {
                        if(att.IsDirty)
                            config.Settings[config.Application, String.Empty, att.Name].Value = WELROZOAttributeState.NormalizeStringValue(att);
                    }
                    else
                    {
                        config.Settings.Add(new ConfigurationSetting(att.Name, WELROZOAttributeState.NormalizeStringValue(att), config));
                    }
                }
            }
        }
        #endregion

        protected WELROZOAttributeStates Attributes { get { return _attributes; } }

        /// <summary>
        /// Created lazily on first read; code that reads _validator directly depends on this getter
        /// or on OnSuppressValidationChanged having run first.
        /// </summary>
        protected Validator Validator
        {
            get
            {
                if (_validator == null)
                    _validator = new Validator(this);

                return _validator;
            }
        }

        /// <summary>
        /// Cached in a static field, so all instances share the logger created by whichever
        /// instance reads it first, named after that instance's runtime type.
        /// </summary>
        protected ILog Log { get { if ((object)_log == null) _log = log4net.LogManager.GetLogger(GetType()); return _log; } }
        #endregion Protected Methods

        #region Event Methods
        protected virtual void OnAttributeNotChanged(AttributeStateChangeEventArgs e)
        {
            if (AttributeNotChanged != null)
            {
                AttributeNotChanged(this, e);
            }
        }
        protected virtual void OnAttributeDirty(AttributeStateChangeEventArgs e)
        {
            if (AttributeDirty != null)
            {
                AttributeDirty(this, e);
            }
        }
        /// <summary>
        /// Unlike NotChanged and Dirty, a Clean change is also raised as PropertyChanged, which
        /// validates the named property.
        /// </summary>
        protected virtual void OnAttributeClean(AttributeStateChangeEventArgs e)
        {
            if (AttributeClean != null)
            {
                AttributeClean(this, e);
            }
            OnPropertyChanged(e);
        }
        protected virtual void OnAttributeCommitted(AttributeCommittedEventArgs e)
        {
            if (AttributeCommitted != null)
            {
                AttributeCommitted(this, e);
            }

            // Outside Commit, a single attribute committing can leave the whole object clean; this
            // reports that IsDirty went from true to false. During Commit the check is skipped so
            // Commit can send one combined notification.
            if (!_committing && !IsDirty)
                OnPropertyChanged(new AttributeStateChangeEventArgs("IsDirty", true, false, true));
        }

        private void _attributes_AttributeNotChanged(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeNotChanged(e);
        }

        private void _attributes_AttributeDirty(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeDirty(e);
        }

        private void _attributes_AttributeCommitted(object sender, AttributeCommittedEventArgs e)
        {
            OnAttributeCommitted(e);
        }

        private void _attributes_AttributeClean(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeClean(e);
        }
        #endregion Event Methods


        #region Implement IJSDState
        /// <summary>
        /// The flag is cleared in finally so an exception from the store's Commit cannot leave
        /// per-attribute IsDirty notifications switched off.
        /// </summary>
        public void Commit()
        {
            bool oldIsDirty = false;

            try
            {
                _committing = true;
                oldIsDirty = IsDirty;
                _attributes.Commit();
            }
            finally
            {
                _committing = false;
            }

            // isDirty here means the dirty state changed: for example oldIsDirty true and IsDirty
            // false after the commit gives true, so one IsDirty notification is raised.
            bool isDirty = !(oldIsDirty == IsDirty);
            if (isDirty)
            {
                OnPropertyChanged(new AttributeStateChangeEventArgs("IsDirty", oldIsDirty, IsDirty, isDirty));
            }
        }

        /// <summary>
        /// Same before-and-after comparison as Commit, so PropertyChanged for IsDirty is raised
        /// only when discarding actually changes the overall state.
        /// </summary>
        public void Discard()
        {
            bool oldIsDirty = IsDirty;
            
            _attributes.Discard();

            bool isDirty = !(oldIsDirty == IsDirty);
            if (isDirty)
            {
                OnPropertyChanged(new AttributeStateChangeEventArgs("IsDirty", oldIsDirty, IsDirty, isDirty));
            }
        }

        public void ForceDirty() { _attributes.ForceDirty(); }
        public bool IsDirty { get { return _attributes.IsDirty; } }
        public event AttributeDirtyHandler AttributeDirty;
        public event AttributeCleanHandler AttributeClean;
        public event AttributeNotChangedHandler AttributeNotChanged;
        public event AttributeCommittedHandler AttributeCommitted;
        #endregion


        #region Implement IValidatable
        /// <summary>
        /// Runs validation on first read unless suppressed; while suppression is on and nothing has
        /// been validated yet, the validator's current IsValid is returned without running any
        /// rules.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!Validator.IsValidated && !_suppressValidation)
                    _validator.Validate();

                return _validator.IsValid;
            }
        }
        public ReadOnlyValidationRules BrokenRules { get { return _validator.BrokenRules; } }
        public string InvalidReasonsSummary { get { return _validator.InvalidReasonsSummary; } }
        public string InvalidReasonsDetail { get { return _validator.InvalidReasonsSummary; } }
        #endregion


        #region Implement IXmlSerializable
        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Expects the reader on the element carrying the identity attributes. Convert.ToInt32
        /// turns a missing id attribute into 0, not DefaultID. The reader then moves down to the
        /// Attributes child unless already on it, and the store and OnReadXml read from there.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            _id = Convert.ToInt32(reader["id"]);
            _application = reader["application"];
            _name = reader["name"];
            _description = reader["description"];

            if (reader.Name != "Attributes")
            {
                reader.ReadToDescendant("Attributes");
            }
            _attributes.ReadXml(reader);
            OnReadXml(reader);
        }

        /// <summary>
        /// Attributes are written before the store's content because an XmlWriter accepts
        /// attributes only ahead of child nodes; OnWriteXml writes last.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("id", _id.ToString());
            writer.WriteAttributeString("application", _application);
            writer.WriteAttributeString("name", _name);
            writer.WriteAttributeString("description", _description);
            _attributes.WriteXml(writer);
            OnWriteXml(writer);
        }
        #endregion


        #region Implement ITypedConfiguration
        /// <summary>
        /// Sets the identity fields, including Application, which OnLoadConfiguration does not set,
        /// then delegates. For a Category, an indexer result of null throws here before
        /// OnLoadConfiguration runs its own existence check.
        /// </summary>
        public void LoadConfiguration(RalmeNex.Configuration.Configuration config)
        {
            if (Type == TypedConfiguration.ConfigurationType.Category)
            {
                ApplicationCategory category = config.ApplicationCategories[config.Application, CategoryName];

                if (category != null)
                {
                    _id = category.ID;
                    _application = category.Application;
                    _name = category.Category;
                    _description = category.Description;
                }
                else
                {
                    throw new MissingTypedConfigurationElementException(config.Name, config.Application, CategoryName);
                }
            }
            else
            {
                _id = config.ID;
                _application = config.Application;
                _name = config.Name;
                _description = config.Description;
            }

            OnLoadConfiguration(config);
        }

        public void UpdateConfiguration(RalmeNex.Configuration.Configuration config)
        {
            OnUpdateConfiguration(config);
        }
        #endregion

        #region Implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Validation of the named property is skipped when either this object or the event args
        /// suppress it; subscribers are notified in both cases.
        /// </summary>
        protected virtual void OnPropertyChanged(AttributeStateChangeEventArgs args)
        {
            if (!SuppressValidation && !args.SuppressValidation)
                Validator.Validate(args.PropertyName);

            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }
        #endregion Implement INotifyPropertyChanged
    }
}
