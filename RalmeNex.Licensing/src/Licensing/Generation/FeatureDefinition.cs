/*
 * Describes one licensed feature grant: the feature's type name, its FeatureType, a count and an
 * expiry, plus a name and description taken from an AvailableFeature instance. The name and
 * description are either copied from a supplied instance or filled in when TypeName is set, by
 * resolving the type name and instantiating it. The whole object round-trips through XML as
 * attributes of a single element.
 */
#region using statements
using System;
using System.Xml;
using System.Xml.Serialization;
#endregion


namespace RalmeNex.Licensing.Generation
{
    #region FeatureDefinition Class

    [XmlRoot("feature")]
    [Serializable]
    public class FeatureDefinition : IXmlSerializable
    {
        #region Private Member Variables
        private string _featureTypeName;
        private FeatureType _type;
        private int _count;
        private DateTime _expires;
        private string _name;
        private string _descr;
        #endregion


        #region Constructors
        public FeatureDefinition()
        {}


        public FeatureDefinition(AvailableFeature feature, FeatureType type, int count, DateTime expires)
        {
            // Writes the field directly rather than through TypeName, so no reflection runs; the
            // name and description come from the instance passed in.
            _featureTypeName = feature.GetType().AssemblyQualifiedName;
            _type = type;
            _count = count;
            _expires = expires;
            setTypeDetails(feature);
        }


        /// <summary>
        /// Chains to the string constructor, so the name and description are resolved from the type
        /// by reflection.
        /// </summary>
        public FeatureDefinition(Type featureType, FeatureType type, int count, DateTime expires)
            : this (featureType.AssemblyQualifiedName, type, count, expires)
        {
        }


        public FeatureDefinition(string featureTypeName, FeatureType type, int count, DateTime expires)
        {
            // Goes through the property on purpose, so getTypeDetails fills in the name and
            // description.
            this.TypeName = featureTypeName;
            _type = type;
            _count = count;
            _expires = expires;
        }
        #endregion

        #region Public Properties

        public string TypeName
        {
            get { return _featureTypeName; }
            set 
            { 
                _featureTypeName = value;
                // Every assignment re-resolves the type; if the name doesn't resolve, the previous
                // name and description are kept.
                getTypeDetails();
            }
        }


        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }


        public string Description
        {
            get { return _descr; }
            set { _descr = value; }
        }


        public FeatureType FeatureType
        {
            get { return _type; }
            set { _type = value; }
        }


        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }


        public DateTime Expires
        {
            get { return _expires; }
            set { _expires = value; }
        #endregion
        }


        private void getTypeDetails()
        {
            // Type.GetType returns null for a name it can't resolve; in that case, or when the
            // type isn't an AvailableFeature, nothing changes.
            Type featureType = Type.GetType(_featureTypeName);
            if (featureType != null && typeof(AvailableFeature).IsAssignableFrom(featureType))
            {
                // Activator.CreateInstance needs a public parameterless constructor and throws
                // MissingMethodException if the type has none.
                AvailableFeature featureInstance = Activator.CreateInstance(featureType) as AvailableFeature;
                setTypeDetails(featureInstance);
            }
        }


        private void setTypeDetails(AvailableFeature feature)
        {
            _name = feature.Name;
            _descr = feature.Description;
        }


        #region IXmlSerializable Methods

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // attributes are read first
            _featureTypeName = reader.GetAttribute("typename");
            // The name and description are taken as written, with no type lookup.
            _name = reader.GetAttribute("name");
            _descr = reader.GetAttribute("description");
            string typeValue = reader.GetAttribute("type");
            // Enum.Parse, Int32.Parse and DateTime.Parse throw if their attribute is absent or
            // malformed.
            _type = (FeatureType) Enum.Parse(typeof(FeatureType), typeValue);
            typeValue = reader.GetAttribute("count");
            _count = Int32.Parse(typeValue);
            typeValue = reader.GetAttribute("expires");
            _expires = DateTime.Parse(typeValue);
            // Moves the reader past the current node once its attributes have been read.
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            // attributes are written first
            writer.WriteAttributeString("typename", _featureTypeName);
            writer.WriteAttributeString("name", _name);
            writer.WriteAttributeString("description", _descr);
            writer.WriteAttributeString("type", _type.ToString());
            writer.WriteAttributeString("count", _count.ToString());
            // The "o" format writes ISO 8601 round-trip text, which DateTime.Parse in ReadXml can
            // read back.
            writer.WriteAttributeString("expires", _expires.ToString("o"));
        }
        #endregion
    }
    #endregion
}
