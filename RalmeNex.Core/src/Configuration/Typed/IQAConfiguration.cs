/*
 * Holds an image quality configuration made of three parts: front image quality tests, rear image
 * quality tests and image usability thresholds. Each part is stored in the inherited Attributes
 * collection under the name of a SettingName member, so the enum names double as storage keys and
 * as the reported setting names. The constructor must register all three entries before the typed
 * properties are used, because each property reads the entry's Value directly. Loading passes the
 * same source configuration to each part in turn, and equality and hashing depend only on Id.
 */
using System;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Serialization;

using RalmeNex.Configuration;
using static RalmeNex.Utilities;

namespace RalmeNex.Configuration.Typed
{
    [Serializable()]
    [XmlSchemaProvider("GetSchema")]
    public class IQAConfiguration : TypedConfiguration
    {
        public IQAConfiguration() 
            : this(new FrontImageQualityTests(), new RearImageQualityTests(), new ImageUsabilityThresholds())
        {
        }

        /// <summary>
        /// Registers the given parts as attribute entries. The parameterless constructor passes
        /// fresh default instances here.
        /// </summary>
        public IQAConfiguration( FrontImageQualityTests frontQualityTests, RearImageQualityTests rearQualityTests, ImageUsabilityThresholds usabilityTests )
        {
            init( frontQualityTests, rearQualityTests, usabilityTests );
        }

        private void init( FrontImageQualityTests frontQuality, RearImageQualityTests rearQuality, ImageUsabilityThresholds usability)
        {
            // The key is the enum member's name, for example "FrontQuality". The properties below
            // look entries up with the same strings.
            Attributes.Add( SettingName.FrontQuality.ToString(), frontQuality );
            Attributes.Add( SettingName.RearQuality.ToString(), rearQuality );
            Attributes.Add( SettingName.ImageUsability.ToString(), usability );
        }

        protected override void OnAddValidationRules() {}

        protected override void OnLoadSetting(ConfigurationSetting setting) {}

        /// <summary>
        /// The base class loads first. Then each part is made non-null and loads its own values
        /// from the same config, in the order usability, front, rear.
        /// </summary>
        protected override void OnLoadConfiguration(Configuration config)
        {
            base.OnLoadConfiguration (config);

            if (ImageUsabilityConfiguration == null) ImageUsabilityConfiguration = new ImageUsabilityThresholds();
            ImageUsabilityConfiguration.LoadConfiguration(config);
            
            if (FrontQualityConfiguration == null) FrontQualityConfiguration = new FrontImageQualityTests();
            FrontQualityConfiguration.LoadConfiguration(config);
            
            if (RearQualityConfiguration == null) RearQualityConfiguration = new RearImageQualityTests();
            RearQualityConfiguration.LoadConfiguration(config);
        }

        public enum SettingName
        {
            FrontQuality,   //FrontImageQualityTests
            RearQuality,    //RearImageQualityTests
            ImageUsability, //ImageUsabilityThresholds
        }

        /// <summary>
        /// Builds a key from the three parts' masks. For example, masks 3, 0 and 7 give
        /// "F[3]_R[0]_U[7]".
        /// </summary>
        public string SettingsMaskKey
        {
            get { return String.Format("F[{0}]_R[{1}]_U[{2}]", FrontQualityConfiguration.SettingsMask,
                                                                  RearQualityConfiguration.SettingsMask,
                                                                  ImageUsabilityConfiguration.SettingsMask); }
        }

        #region Overrides --------------------------------------
        
        public override string[] SettingNames
        {
            // Returns "FrontQuality", "RearQuality" and "ImageUsability", which are the same
            // strings used as attribute keys.
            get { return Enum.GetNames(typeof (SettingName)); }
        }

        public override ConfigurationType Type
        {
            get { return ConfigurationType.Configuration; }
        }

        
        public override int GetHashCode()
        {
            // Hashes only Id, so two instances with the same Id hash alike whatever their parts
            // hold.
            return Id.GetHashCode();
        }

        public override bool Equals( object obj )
        {
            IQAConfiguration tmpObj = obj as IQAConfiguration;

            if( tmpObj == null )
                return false;

            // Two instances count as equal when their Id hash codes match. The contents of the
            // parts are not compared.
            return tmpObj.GetHashCode().Equals( GetHashCode() );
        }

        #endregion

        /// <summary>
        /// Called through the XmlSchemaProvider attribute. It loads a schema from this class's
        /// assembly, named after the typed configuration namespace plus ".xsd". It picks the
        /// complex type whose name matches this class and adds the schema to the caller's set.
        /// </summary>
        public static XmlSchemaComplexType GetSchema( XmlSchemaSet schemaSet )
        {
            if (schemaSet == null) throw new ArgumentNullException("schemaSet");

            Type t =  MethodBase.GetCurrentMethod().DeclaringType;
            XmlSchema xmlSchema = SchemaHelpers.GetSchema(t.Assembly, Constants.FrameworkConfigurationTypedXmlNS + ".xsd", ref schemaSet );
            XmlSchemaComplexType complexType = SchemaHelpers.GetComplexType(xmlSchema, t.Name);
            schemaSet.Add(xmlSchema);
            return complexType;
        }

        public bool HasAtLeastOneSet
        {
            // True as soon as any one of the three parts reports a set value. Reading the parts
            // can create default instances for empty entries.
            get { return FrontQualityConfiguration.HasAtLeastOneSet || RearQualityConfiguration.HasAtLeastOneSet || ImageUsabilityConfiguration.HasAtLeastOneSet; }
        }

        public ImageQualityTests FrontQualityConfiguration
        {
            get
            {
                // An empty entry is filled with a default instance, so the getter does not hand
                // back null for an unset value.
                if (Attributes[SettingName.FrontQuality.ToString()].Value == null)
                    Attributes[SettingName.FrontQuality.ToString()].Value = new FrontImageQualityTests();

                return Attributes[SettingName.FrontQuality.ToString()].Value as FrontImageQualityTests;
            }

            set
            {

                // Reading the current value here runs the getter first, which can store a default
                // before the comparison. The entry is written only when the value differs.
                if( FrontQualityConfiguration != value )
                {
                    Attributes[SettingName.FrontQuality.ToString()].Value = value;
                }
            }
        }

        public ImageQualityTests RearQualityConfiguration
        {
            get
            {
                // This works the same way as the front getter, but fills an empty entry with a
                // default rear tests instance.
                if (Attributes[SettingName.RearQuality.ToString()].Value == null)
                    Attributes[SettingName.RearQuality.ToString()].Value = new RearImageQualityTests();

                return Attributes[SettingName.RearQuality.ToString()].Value as RearImageQualityTests;
            }

            set
            {
                if( RearQualityConfiguration != value )
                {
                    Attributes[SettingName.RearQuality.ToString()].Value = value;
                }
            }
        }

        public ImageUsabilityThresholds ImageUsabilityConfiguration
        {
            get
            {
                // This works the same way as the other getters, but fills an empty entry with a
                // default usability thresholds instance.
                if (Attributes[SettingName.ImageUsability.ToString()].Value == null)
                    Attributes[SettingName.ImageUsability.ToString()].Value = new ImageUsabilityThresholds();

                return Attributes[SettingName.ImageUsability.ToString()].Value as ImageUsabilityThresholds;
            }
            set
            {
                if (ImageUsabilityConfiguration != value)
                {
                    Attributes[SettingName.ImageUsability.ToString()].Value = value;
                }
            }
        }

    }
}
