/*
 * Represents one named configuration value, stored in the base class's `_attributes` dictionary
 * under the string names of `AttributeName` and tied to a `Configuration` and an
 * `ApplicationCategory`. Those two object references are mirrored into integer foreign-key
 * attributes (`ConfigurationID`, `ApplicationCategoryID`). `PropertyChanged` subscriptions keep
 * those keys current when a referenced object's ID changes. The optional `User`, `Group` and
 * `LocationID` scopes decide the setting's override rank and the suffix of its friendly name.
 * `OnClone` and `Copy` build new instances in two different ways, and `GetSchema` serves the XML
 * schema named by the `XmlSchemaProvider` attribute.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Text;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using RalmeNex.Validation;
using RalmeNex.Diagnostics.Timing;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Configuration;
using log4net;

namespace RalmeNex.Configuration
{
    /// <summary>
    /// Ranks run from least to most specific. `OverrideRank` returns these values as ints, and
    /// `IsOverride` treats everything above `Application` (0) as an override.
    /// </summary>
    public enum ConfigurationSettingOverrideRank
    {
        Application = 0,
        Location = 1,
        Group = 2,
        User = 3
    }

    [Serializable]
    [XmlSchemaProvider("GetSchema")]
    public class ConfigurationSetting : WELROZOAutoKeyedBase
    {
        static ConfigurationSetting()
        {
            // Runs once per type, not per instance, registering
            // `CommonValidation.IsNotNullOrEmptyString` against the `Name` attribute for every
            // `ConfigurationSetting`.
            Validator.AddValidationRule(typeof(ConfigurationSetting)
                , new ValidationHandler(CommonValidation.IsNotNullOrEmptyString)
                , new ValidationArgs(AttributeName.Name.ToString()));
        }

        #region Attribute Enumeration
        /// <summary>
        /// Each member's `ToString()` is the key used in `_attributes`, so renaming a member
        /// changes the stored key. `AttributeNames` also exposes this full list.
        /// </summary>
        public enum AttributeName
        {
            ID = 0,
            Name,
            Value,
            Configuration,
            ApplicationCategory,
            Group,
            User,
            LocationID,
            Deleted
        }
        #endregion

        private ApplicationCategory _appCategory = null;
        private Configuration _config = null;

        /// <summary>
        /// Kept outside `_attributes`, so neither `OnClone` nor `Copy` carries it to the new
        /// instance.
        /// </summary>
        private string _overriddenVal = null;


        public ConfigurationSetting()
            : base()
        {
            // Must run before any property setter, because every setter indexes `_attributes` by a
            // key that `init` adds.
            init();
        }

        public ConfigurationSetting(string name, string value, Configuration config)
            : base()
        {
            init();

            Name = name;
            Value = value;
            Configuration = config;
        }

        public ConfigurationSetting(string name, string value, Int16 locationID, Configuration config)
            : base()
        {
            init();

            Name = name;
            Value = value;
            // Stores the `Int16` as the nullable `LocationID`, giving this setting Location rank
            // unless `User` or `Group` is also set.
            LocationID = locationID;
            Configuration = config;
        }


        #region Properties

        public Int16? LocationID
        {
            get
            {
                // A stored null means the setting has no location scope; otherwise
                // `Convert.ToInt16` turns the stored object back into the property type.
                if (_attributes[AttributeName.LocationID.ToString()].Value == null)
                {
                    return null;
                }
                else
                {
                    return Convert.ToInt16(_attributes[AttributeName.LocationID.ToString()].Value);
                }
            }
            set
            {
                _attributes[AttributeName.LocationID.ToString()].Value = value;
            }
        }

        public string Name
        {
            get
            {
                return WELROZOAttributeState.NormalizeStringValue(_attributes[AttributeName.Name.ToString()]);
            }
            set
            {
                _attributes[AttributeName.Name.ToString()].Value = value;
            }
        }

        public string Value
        {
            get
            {
                return WELROZOAttributeState.NormalizeStringValue(_attributes[AttributeName.Value.ToString()]);
            }
            set
            {
                _attributes[AttributeName.Value.ToString()].Value = value;
            }
        }

        public string Group
        {
            get
            {
                return WELROZOAttributeState.NormalizeStringValue(_attributes[AttributeName.Group.ToString()]);
            }
            set
            {
                _attributes[AttributeName.Group.ToString()].Value = value;
            }
        }

        public string User
        {
            get
            {
                return WELROZOAttributeState.NormalizeStringValue(_attributes[AttributeName.User.ToString()]);
            }
            set
            {
                _attributes[AttributeName.User.ToString()].Value = value;
            }
        }

        public Configuration Configuration
        {
            get
            {
                return _config;
            }
            set
            {
                // Does nothing when the same reference is assigned again. On a real change it
                // first detaches from the old `Configuration` and sets the foreign key to -1 (the
                // same default `init` uses). It then stores the new reference and, if that is
                // non-null, copies its ID and subscribes. Assigning null therefore leaves
                // `ConfigurationID` at -1 with no subscription.
                using (TimingScope ts = new TimingScope("set_ConfigurationSetting.Configuration"))
                {
                    if (value != _config)
                    {
                        if (Configuration.DebugTrace)
                        {
                            Debug.Write(string.Format("Updating Configuration reference to [{0}] for Setting [{1}{3} ({2})]  -->  ", ((value == null) ? "<null>" : value.Name), ToString(), ID, ((IsOverride) ? "*" : string.Empty)));
                        }

                        if (_config != null)
                        {
                            // Unsubscribing before `_config` is replaced ensures the handler is
                            // removed from the old object, so later ID changes there no longer
                            // rewrite this setting's key.
                            _config.PropertyChanged -= new PropertyChangedEventHandler(_config_PropertyChanged);
                            ConfigurationID = -1;
                        }

                        _config = value;

                        if (Configuration.DebugTrace)
                        {
                            Debug.WriteLine(ToString());
                        }

                        if (_config != null)
                        {
                            ConfigurationID = _config.ID;
                            _config.PropertyChanged += new PropertyChangedEventHandler(_config_PropertyChanged);
                        }
                    }
                }
            }
        }

        void _config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // need to update the FK ID if the KEY of the Configuration is updated
            if (e.PropertyName == Configuration.AttributeName.ID.ToString())
            {
                ConfigurationID = _config.ID;
            }
        }

        public int ApplicationCategoryID
        {
            get
            {
                // Returns -1 while no category has been assigned, because `init` seeds this
                // attribute with -1.
                return Convert.ToInt32(_attributes[AttributeName.ApplicationCategory.ToString()].Value);
            }
            set
            {
                _attributes[AttributeName.ApplicationCategory.ToString()].Value = value;
            }
        }

        public int ConfigurationID
        {
            get
            {
                return Convert.ToInt32(_attributes[AttributeName.Configuration.ToString()].Value);
            }
            set
            {
                _attributes[AttributeName.Configuration.ToString()].Value = value;
            }
        }

        public ApplicationCategory ApplicationCategory
        {
            get
            {
                return _appCategory;
            }
            set
            {
                using (TimingScope ts = new TimingScope("set_ConfigurationSetting.ApplicationCategory"))
                {
                    // Same pattern as the `Configuration` setter: on a change, reset the key to -1
                    // and unsubscribe from the old category, then copy the new ID and subscribe.
                    if (value != _appCategory)
                    {
                        if (Configuration.DebugTrace)
                        {
                            Debug.Write(string.Format("Updating Category reference to [{0}] for Setting [{1}{3} ({2})]  -->  ", ((value == null) ? "<null>" : value.Category), ToString(), ID, ((IsOverride) ? "*" : string.Empty)));
                        }

                        if (_appCategory != null)
                        {
                            ApplicationCategoryID = -1;
                            _appCategory.PropertyChanged -= new PropertyChangedEventHandler(_appCategory_PropertyChanged);
                        }

                        _appCategory = value;

                        if (Configuration.DebugTrace)
                        {
                            Debug.WriteLine(ToString());
                        }

                        if (_appCategory != null)
                        {
                            ApplicationCategoryID = _appCategory.ID;
                            _appCategory.PropertyChanged += new PropertyChangedEventHandler(_appCategory_PropertyChanged);
                        }
                    }
                }
            }
        }

        void _appCategory_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copies the category's ID into the foreign key whenever the category reports its ID
            // property changed, so a category whose key is assigned later stays linked.
            if (e.PropertyName == ApplicationCategory.AttributeName.ID.ToString())
            {
                ApplicationCategoryID = _appCategory.ID;
            }
        }

        public bool IsOverride
        {
            get
            {
                return OverrideRank > 0;
            }
        }

        public int OverrideRank
        {
            get
            {
                // Precedence is `User`, then `Group`, then `Location`, so only the most specific
                // scope counts. For example, `Group` "Admins" with `LocationID` 3 yields 2
                // (Group), and `IsOverride` is true.
                if (!string.IsNullOrEmpty(User))
                {
                    return (int)ConfigurationSettingOverrideRank.User;
                }
                else if (!string.IsNullOrEmpty(Group))
                {
                    return (int)ConfigurationSettingOverrideRank.Group;
                }
                else if (LocationID != null)
                {
                    return (int)ConfigurationSettingOverrideRank.Location;
                }
                else
                {
                    return (int)ConfigurationSettingOverrideRank.Application;
                }
            }
        }

        public string OverriddenValue
        {
            get
            {
                return _overriddenVal;
            }
            set
            {
                _overriddenVal = value;
            }
        }

        #endregion

        private void init()
        {
            // `Group` and `User` start empty and `LocationID` starts null, so a freshly built
            // setting ranks as `Application` until a scope is set.
            _attributes.Add(AttributeName.Name.ToString(), string.Empty);
            _attributes.Add(AttributeName.Value.ToString(), string.Empty);
            _attributes.Add(AttributeName.Group.ToString(), string.Empty);
            _attributes.Add(AttributeName.ApplicationCategory.ToString(), -1);
            _attributes.Add(AttributeName.Configuration.ToString(), -1);
            _attributes.Add(AttributeName.User.ToString(), string.Empty);
            _attributes.Add(AttributeName.LocationID.ToString(), (object)null);
        }

        public override string[] AttributeNames
        {
            get
            {
                return Enum.GetNames(typeof(AttributeName));
            }
        }

        /// <summary>
        /// Builds "config.category.name" and substitutes "&lt;null&gt;" for a missing reference. It
        /// then appends one scope suffix, chosen in the same precedence as `OverrideRank`; for
        /// example, `Name` "Port" with `User` "bob" and `Group` "Ops" gives "... .Port (U:bob)".
        /// </summary>
        public override string FriendlyName
        {
            get
            {
                StringBuilder ret = new StringBuilder();

                ret.Append((_config != null) ? _config.FriendlyName : "<null>");
                ret.Append(".");
                ret.Append((_appCategory != null) ? _appCategory.FriendlyName : "<null>");
                ret.Append(".");
                ret.Append(Name);

                if (!string.IsNullOrEmpty(User))
                {
                    ret.AppendFormat(" (U:{0})", User);
                }
                else if (!string.IsNullOrEmpty(Group))
                {
                    ret.AppendFormat(" (G:{0})", Group);
                }
                else if (LocationID != null)
                {
                    ret.AppendFormat(" (L:{0})", LocationID.Value);
                }

                return ret.ToString();
            }
        }

        #region WELROZOValidatableBase_Abstracts
        /// <summary>
        /// Left empty; the only shown rule is the one registered in the static constructor.
        /// </summary>
        protected override void AddValidationRules()
        {
        }
        #endregion

        public override string ToString()
        {
            return FriendlyName;
        }

        public override string KeyColumn
        {
            get
            {
                return AttributeName.ID.ToString();
            }
        }


        /// <summary>
        /// Copies the foreign-key IDs rather than the object references, so the clone has no
        /// `Configuration` or `ApplicationCategory` object and no event subscriptions.
        /// `OverriddenValue` is not copied.
        /// </summary>
        protected override WELROZOClassBase OnClone(bool pristineCopy)
        {
            ConfigurationSetting ret = new ConfigurationSetting();

            ret.ApplicationCategoryID = ApplicationCategoryID;
            ret.ConfigurationID = ConfigurationID;

            ret.LocationID = LocationID;
            ret.Group = Group;
            ret.Name = Name;
            ret.User = User;

            ret.Value = Value;

            // The source ID is kept only for a non-pristine clone of a setting that is not new;
            // otherwise the clone keeps the ID its constructor gave it.
            if (!pristineCopy)
            {
                if (!IsNew)
                {
                    ret.SetID(ID);
                }
            }

            return ret;
        }


        /// <summary>
        /// Unlike `OnClone`, always carries over the source ID and attaches the given config and
        /// category through their setters, which set the foreign keys and subscribe to changes. A
        /// null source returns null.
        /// </summary>
        public static ConfigurationSetting Copy(ConfigurationSetting setting, Configuration config, ApplicationCategory category)
        {
            if (setting == null) return null;

            if (Configuration.DebugTrace)
            {
                Debug.WriteLine(string.Format("ConfigurationSetting.Copy( {0}, {1}, {2} )", setting.Name, ((category == null) ? "<null>" : category.Category), ((config == null) ? "<null>" : config.Name)));
            }

            using (TimingScope ts = new TimingScope("ConfigurationSetting.Copy"))
            {
                ConfigurationSetting ret = new ConfigurationSetting();

                // Validation is switched off while properties are filled in one by one.
                ret.SuppressValidation = true;

                ret.Name = setting.Name;
                ret.Value = setting.Value;
                ret.Group = setting.Group;
                ret.User = setting.User;
                ret.LocationID = setting.LocationID;
                ret.SetID(setting.ID);
                ret.Configuration = config;
                ret.ApplicationCategory = category;

                // Validation is switched back on unless a non-null config has validation
                // suppressed, in which case the copy inherits that suppression.
                if ((config == null) || (!config.SuppressValidation))
                    ret.SuppressValidation = false;

                // If the source has no pending changes, the copy is committed too, so copying does
                // not leave it looking modified.
                if (!setting.IsDirty)
                    ret.Commit();

                return ret;
            }
        }

        /// <summary>
        /// Invoked by the XML serializer through the `XmlSchemaProvider("GetSchema")` attribute. It
        /// reads the embedded xsd from this type's assembly, picks the complex type named after the
        /// class, and adds the schema to the caller's set.
        /// </summary>
        public static XmlSchemaComplexType GetSchema(XmlSchemaSet schemaSet)
        {
            if (schemaSet == null)
                throw new ArgumentNullException("schemaSet");

            // Since this is a static method declared here, `DeclaringType` is
            // `ConfigurationSetting`, which supplies both the assembly and the type name used for
            // the lookup.
            Type type = MethodBase.GetCurrentMethod().DeclaringType;
            XmlSchema schema = Utilities.SchemaHelpers.GetSchema(type.Assembly, "RalmeNex.Configuration.Configuration.xsd", ref schemaSet);

            XmlSchemaComplexType ret = Utilities.SchemaHelpers.GetComplexType(schema, type.Name);

            schemaSet.Add(schema);

            return ret;
        }
    }
}
