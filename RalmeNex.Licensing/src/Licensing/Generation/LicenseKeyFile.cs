/*
 * Stores a set of license key definitions together with the path, version and last-generation time
 * of the file that holds them, and reads and writes that set as XML through custom serialization.
 * Setting the path, or reading one from XML, derives the customer, file name and display name from
 * the folders in it. The instance methods save or delete the file at the stored path. The static
 * methods load a file, write a new one, or build one from the key types found in a compiled
 * assembly and save it beside that assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RalmeNex.Licensing.Generation
{
    /// <summary>
    /// Serialized through its own ReadXml and WriteXml, so only the path, version, last-generated
    /// time and key list reach the XML; the customer, file and name are derived again from the path
    /// on reading.
    /// </summary>
    [Serializable]
    [XmlRoot("file")]
    public class LicenseKeyFile : IXmlSerializable
    {
        #region Constants

        public const string DefaultExtension = ".lkf";
        public const string DefaultBinaryExtension = ".dll";

        #endregion // Constants

        #region Construction

        /// <summary>
        /// Starts with an empty key list so Definitions can be added to at once; all string fields
        /// stay null until a path is set or read.
        /// </summary>
        public LicenseKeyFile()
        {
            _keyDefs = new List<KeyDefinition>();
        }

        #endregion // Construction

        #region Properties

        /// <summary>
        /// Setting the path re-derives the customer, file and, if no name is set yet, the display
        /// name, so a later change of path keeps any name already chosen.
        /// </summary>
        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
                determineProperties();
            }
        }

        public List<KeyDefinition> Definitions
        {
            get
            {
                return _keyDefs;
            }
            set
            {
                _keyDefs = value;
            }
        }

        /// <summary>
        /// A missing customer counts as internal, as does either of two fixed folder names taken
        /// from the path.
        /// </summary>
        public bool IsInternal
        {
            get
            {
                if (string.IsNullOrEmpty(_customer))
                    return true;

                return _customer.Equals("Jaguar") || _customer.Equals("LicenseTemplates");
            }
        }

        /// <summary>
        /// Also true when no customer was derived; otherwise it tests the full path, which must
        /// then be set, for the templates folder name.
        /// </summary>
        public bool IsTemplate
        {
            get
            {
                if (string.IsNullOrEmpty(_customer))
                    return true;

                return _path.Contains("LicenseTemplates");
            }
        }

        public string Customer
        {
            get
            {
                return _customer;
            }
            set
            {
                _customer = value;
            }
        }

        public string File
        {
            get
            {
                return _file;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public DateTime LastGenerated
        {
            get
            {
                return _lastGenerated;
            }
            private set
            {
                _lastGenerated = value;
            }
        }

        /// <summary>
        /// True when the display name differs from the stored file name without its extension, such
        /// as after a rename through the Name setter.
        /// </summary>
        public bool NameChanged
        {
            get
            {
                return !_name.Equals(System.IO.Path.GetFileNameWithoutExtension(_file));
            }
        }

        public void SetGenerated()
        {
            _lastGenerated = DateTime.Now;
        }

        #endregion  // Properties

        #region Methods

        /// <summary>
        /// Points this instance at a new path and clears the version and generation time, but keeps
        /// the definitions and any name already set.
        /// </summary>
        public void Reset(string newPath)
        {
            Path = newPath;
            Version = 0;
            _lastGenerated = DateTime.MinValue;
        }

        public uint Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Returns whether a file was already there; the file is written either way, replacing any
        /// existing one.
        /// </summary>
        public bool Save()
        {
            bool exists = System.IO.File.Exists(Path);
            toFile(this, true);
            return exists;
        }

        /// <summary>
        /// Returns false and does nothing when no file exists at the path.
        /// </summary>
        public bool Delete()
        {
            bool exists = System.IO.File.Exists(Path);
            if (exists) System.IO.File.Delete(Path);
            return exists;
        }

        /// <summary>
        /// Takes the part of the path from the first known folder onward, then uses its first
        /// segment as the customer, or the second when the first is the customers folder, and its
        /// last segment as the file. For example, a subpath of Customers\Acme\keys.lkf gives
        /// customer Acme, file keys.lkf and name keys. With no known folder the subpath is empty,
        /// so customer, file and a blank name all become empty strings.
        /// </summary>
        void determineProperties()
        {
            if (!string.IsNullOrEmpty(_path))
            {
                string subpath = findSubpath(_path);
                string[] parts = subpath.Split(new char[] { System.IO.Path.DirectorySeparatorChar });
                if (parts.Length > 0)
                {
                    if (parts[0].Equals("Customers"))
                    {
                        if (parts.Length > 1)
                        {
                            _customer = parts[1];
                        }
                    }
                    else
                    {
                        _customer = parts[0];
                    }
                    _file = parts[parts.Length - 1];
                    if (string.IsNullOrWhiteSpace(_name))
                    {
                        _name = System.IO.Path.GetFileNameWithoutExtension(_file);
                    }
                }
            }
        }

        /// <summary>
        /// Each segment equal to one of three folder names replaces the result, so the last such
        /// segment wins, and the subpath starts at that name's first occurrence anywhere in the
        /// full path; returns an empty string when no segment matches.
        /// </summary>
        string findSubpath(string path)
        {
            string[] parts = path.Split(new char[] { System.IO.Path.DirectorySeparatorChar });
            string subpath = string.Empty;
            foreach (string part in parts)
            {
                if (part.Equals("Customers") || part.Equals("Jaguar") || part.Equals("LicenseTemplates"))
                {
                    int index = path.IndexOf(part);
                    subpath = path.Substring(index);
                }
            }
            return subpath;
        }

        #endregion // Methods

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary>
        /// Attributes are read while the reader is still on the root element; unparsable or missing
        /// version or date values leave zero or DateTime.MinValue. The reader then moves to the
        /// keys element, which may be empty or hold a sequence of key elements each read by its
        /// definition.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            _path = reader.GetAttribute("path");
            // RoundtripKind keeps the time kind written by the round-trip format in WriteXml.
            DateTime.TryParse(reader.GetAttribute("lastGenerated"), null, System.Globalization.DateTimeStyles.RoundtripKind, out _lastGenerated);
            uint.TryParse(reader.GetAttribute("version"), out _version);
            determineProperties();

            reader.Read();

            _keyDefs = new List<KeyDefinition>();
            if (reader.IsEmptyElement)
            {
                reader.ReadStartElement("keys");
            }
            else
            {
                reader.ReadStartElement("keys");
                while (reader.Name == "key")
                {
                    KeyDefinition kd = new KeyDefinition();
                    kd.ReadXml(reader);
                    _keyDefs.Add(kd);
                    reader.Read();
                }
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// The date uses the round-trip format so ReadXml can restore it with its kind; each
        /// definition writes its own content inside a key element opened and closed here.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("path", _path);
            writer.WriteAttributeString("lastGenerated", _lastGenerated.ToString("o"));
            writer.WriteAttributeString("version", _version.ToString());
            writer.WriteStartElement("keys");
            foreach (KeyDefinition keyDef in _keyDefs)
            {
                writer.WriteStartElement("key");
                keyDef.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion // IXmlSerializable

        #region File Creation/Reading

        /// <summary>
        /// Throws FileNotFoundException when the file is missing.
        /// </summary>
        public static LicenseKeyFile FromFile(string fullPath)
        {
            LicenseKeyFile lkf = null;

            if (!System.IO.File.Exists(fullPath))
                throw new FileNotFoundException("Cannot open license key file; not found.", fullPath);

            var ser = new XmlSerializer(typeof(LicenseKeyFile));
            using (StreamReader r = new StreamReader(fullPath))
            {
                lkf = ser.Deserialize(r) as LicenseKeyFile;
            }
            return lkf;
        }

        /// <summary>
        /// Uses CreateNew, so it throws an IOException rather than replace a file already at the
        /// path.
        /// </summary>
        public static void ToFile(LicenseKeyFile lkf)
        {
            toFile(lkf, false);
        }

        /// <summary>
        /// The path must already be set on the instance, since it names the file to create.
        /// </summary>
        static void toFile(LicenseKeyFile lkf, bool overwrite)
        {
            FileMode fmode = overwrite ? FileMode.Create : FileMode.CreateNew;
            using (FileStream fs = new FileStream(lkf.Path, fmode))
            {
                XmlSerializer writer = new XmlSerializer(lkf.GetType());
                writer.Serialize(fs, lkf);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Loads the assembly, takes the version from its product build number and the generation
        /// time from the file's creation time, and creates an instance of every type assignable to
        /// Key to copy its context, node and features into a definition. The result is saved only
        /// if at least one key type was found, as a file with the key-file extension in the same
        /// folder and with the same base name as the assembly.
        /// </summary>
        public static void FromAssembly(string assemblyPath)
        {
            string fullPath = System.IO.Path.GetFullPath(assemblyPath);
            if (System.IO.File.Exists(fullPath))
            {
                Assembly asm = Assembly.LoadFile(fullPath);
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fullPath);
                FileInfo fi = new FileInfo(fullPath);

                LicenseKeyFile lkf = new LicenseKeyFile();
                lkf.Version = (uint)fvi.ProductBuildPart;
                lkf.LastGenerated = fi.CreationTime;

                foreach (Type t in asm.GetTypes())
                {
                    if (typeof(Key).IsAssignableFrom(t))
                    {
                        Key key = asm.CreateInstance(t.FullName) as Key;
                        KeyDefinition kd = new KeyDefinition(key.ContextIdentifier, key.NodeIdentifier);
                        foreach (LicensedFeature feat in key.Features)
                        {
                            kd.Features.Add(new FeatureDefinition(feat.FeatureTypeName, feat.Type, feat.NumberOfLeases, feat.ExpirationDate));
                        }
                        lkf.Definitions.Add(kd);
                    }
                }

                if (lkf.Definitions.Count > 0)
                {
                    string lkfPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fullPath), System.IO.Path.GetFileNameWithoutExtension(fullPath));
                    lkf.Path = GetLicenseKeyFileName(lkfPath);
                    lkf.Save();
                    LicenseKeyFile lkf2 = LicenseKeyFile.FromFile(lkf.Path);
                }
            }
            else
            {
                throw new FileNotFoundException("File not found.", fullPath);
            }
        }

        #endregion // File Creation/Reading

        #region File Names

        /// <summary>
        /// Appends the key-file extension to the name as given, without removing any extension it
        /// already has.
        /// </summary>
        public static string GetLicenseKeyFileName(string name)
        {
            return string.Format("{0}{1}", name, DefaultExtension);
        }

        /// <summary>
        /// Drops both the folder and the extension, so a path to Acme.lkf gives Acme.dll with no
        /// directory.
        /// </summary>
        public static string GetBinaryLicenseFileName(string licenseKeyFileName)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(licenseKeyFileName);
            return string.Format("{0}{1}", name, DefaultBinaryExtension);
        }

        #endregion // File Names

        #region Fields

        /// <summary>
        /// Holds DateTime.MinValue until set by generation, reading or Reset.
        /// </summary>
        DateTime _lastGenerated;
        List<KeyDefinition> _keyDefs = null;
        string _path = null;
        string _customer = null;
        string _file = null;
        uint _version = 0;
        string _name = null;

        #endregion // Fields
    }
}
