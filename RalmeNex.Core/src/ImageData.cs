/*
 * Holds an image as a raw byte array and moves it between byte arrays, memory streams,
 * `System.Drawing` images and XML. An `Image` passed to the constructor is re-encoded through
 * `ConvertBitmapToCCITT4MemoryStream`, while `ToImage` decodes whatever format the bytes hold. For
 * XML, `WriteXml` splits the bytes into base64 `chunk` elements of up to 1024 bytes and `ReadXml`
 * joins consecutive chunks back into one array. `Equals` compares content byte by byte, and
 * `Clone` gives an independent copy.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;
using System.Xml.Schema;
using System.Xml;
using System.Security.Cryptography;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using RalmeNex.Imaging;

namespace RalmeNex
{
    [Serializable]
    [XmlSchemaProvider("GetSchema")]
    [XmlRootAttribute("ImageData")]
    public class ImageData : IXmlSerializable, ICloneable
    {
        #region Instance members
        byte[] _bytes;
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with an empty array, so `Size` is 0 and `WriteXml` emits a single empty `chunk`.
        /// </summary>
        public ImageData() : this(new byte[0])
        { }

        public ImageData(byte[] bytes)
        {
            // Keeps the caller's array reference, so later writes to that array show through here.
            _bytes = bytes;
        }

        public ImageData(MemoryStream stream)
        {
            // `ToArray` copies the whole stream content whatever the stream's current position.
            _bytes = stream.ToArray();
        }

        public ImageData(Image image)
        {
            _bytes = null;
            // The cast throws `InvalidCastException` if the image is not a `Bitmap`.
            MemoryStream stream = RalmeNex.Imaging.Utilities.ConvertBitmapToCCITT4MemoryStream((Bitmap)image);
            // If conversion yields no stream, `_bytes` stays null and `Size` reports 0.
            if (stream != null)
            {
                _bytes = stream.ToArray();
            }
        }
        #endregion

        #region Public Properties
        public byte[] Bytes
        {
            get { return _bytes; }
            set { _bytes = value; }
        }
        #endregion

        #region Public Methods
        public MemoryStream ToStream()
        {
            // The stream wraps `_bytes` directly rather than a copy.
            return new MemoryStream(_bytes);
        }

        public Image ToImage()
        {
            return System.Drawing.Image.FromStream(ToStream());
        }

        #endregion

        #region Properties
        public int Size
        {
            get
            {
                // A null array, as after a failed image conversion, counts as size 0.
                return _bytes == null ? 0 : _bytes.Length;
            }
        }
        #endregion

        #region Overrides
        public override int GetHashCode()
        {
            MD5 md5Hash = MD5.Create();
            md5Hash.Initialize();
            byte[] hash = new byte[_bytes.Length];
            return md5Hash.TransformBlock(_bytes, 0, _bytes.Length, hash, 0);
        }

        public override bool Equals(object obj)
        {
            ImageData other = obj as ImageData;
            if (other == null) return false;
            byte[] otherBytes = other.Bytes;
            // Equality is by content: lengths must match, then every byte in order.
            if (_bytes.Length != otherBytes.Length) return false;
            for (int i = 0; i < _bytes.Length; i++)
            {
                if (_bytes[i] != otherBytes[i]) return false;
            }
            return true;
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// This method is called when creating an XmlSchema for the 
        /// ImageData Type.
        /// </summary>
        /// <param name="schemaSet">An XmlSchemaSet</param>
        /// <returns>An XmlSchemaComplexType</returns>
        public static XmlSchemaComplexType GetSchema(XmlSchemaSet schemaSet)
        {
            if (schemaSet == null)
                throw new ArgumentNullException("schemaSet");

            var currentType = MethodBase.GetCurrentMethod().DeclaringType;
            // Loads the schema named by the framework model namespace plus `.xsd` from this type's
            // assembly, then looks up the complex type named `ImageData` in it.
            XmlSchema schema = Utilities.SchemaHelpers.GetSchema(currentType.Assembly, Constants.FrameworkModelXmlNamespace + ".xsd", ref schemaSet);
            XmlSchemaComplexType returnType = Utilities.SchemaHelpers.GetComplexType(schema, currentType.Name);
            // Adds the schema to the set so the serializer can resolve the returned type.
            schemaSet.Add(schema);
            return returnType;
        }
        #endregion

        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void ReadXml(XmlReader reader)
        {
            // move past the start tag
            reader.ReadStartElement();
            string s = string.Empty;
            byte[] bytes;
            MemoryStream stream = new MemoryStream();
            // Each consecutive `chunk` element is base64-decoded and appended in order. For
            // example, chunks of 1024, 1024 and 452 bytes rebuild a 2500-byte array, and a single
            // empty chunk yields an empty array.
            while (reader.IsStartElement("chunk"))
            {
                s = reader.ReadElementString();
                bytes = Convert.FromBase64String(s);
                stream.Write(bytes, 0, bytes.Length);
            }
            _bytes = stream.ToArray();
        }

        public void WriteXml(XmlWriter writer)
        {
            if (_bytes.Length > 0)
            {
                // A 2500-byte image is written as three chunks: 1024, 1024 and 452 bytes.
                int buffSize = 1024;
                byte[] buff = new byte[buffSize];
                MemoryStream stream = ToStream();
                int chunkSize = stream.Read(buff, 0, buffSize);
                while (chunkSize > 0)
                {
                    writer.WriteStartElement("chunk");
                    writer.WriteBase64(buff, 0, chunkSize);
                    writer.WriteEndElement();
                    writer.Flush();
                    chunkSize = stream.Read(buff, 0, buffSize);
                }
            }
            else
            {
                // Writing one empty chunk keeps a form that `ReadXml` reads back as an empty
                // array.
                writer.WriteElementString("chunk", string.Empty);
            }
        }
        #endregion

        #region Conversion Operators
        public static implicit operator byte[](ImageData value)
        {
            // Returns the same array, not a copy.
            return value.Bytes;
        }

        public static implicit operator ImageData(byte[] value)
        {
            // Wraps the array without copying, as the byte-array constructor does.
            return new ImageData(value);
        }
        #endregion

        #region ICloneable Members
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Creates a new ImageData instance with bytes that contain a copy of this instances bytes
        /// </summary>
        /// <returns></returns>
        public ImageData Clone()
        {
            // Copies every byte into a new array, so the clone shares no storage with this
            // instance.
            byte[] newBytes = new byte[_bytes.Length];
            Array.Copy(_bytes, newBytes, newBytes.Length);
            return new ImageData(newBytes);
        }
        #endregion
    }
}
