using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace RalmeNex.Security
{
    /// <summary>
    /// In-Memory representatin of the SecurityIdentifier object coming from
    /// the System.Security.Principal namespace. Besides providing name
    /// lookup facilities, it also handles the task of providing (possibly
    /// trimmed) representations of it's binary objects of particular interest...
    /// </summary>
    public class SecurityEntity
    {
        /// <summary>
        /// Translate throws when the SID cannot be mapped to an account name, so construction fails
        /// for unresolvable SIDs.
        /// </summary>
        public SecurityEntity(SecurityIdentifier sid)
        {
            Name = sid.Translate(typeof(NTAccount)).ToString();
            Sid = sid.Value;
            BinaryFull = GetNetSqlAzmanBinarySid(sid);
            // Binary drops only the leading zero padding; zero bytes after the first nonzero byte
            // are kept.
            Binary = TrimLeadingZeros(BinaryFull);
            BinaryString = String.Format("0x{0}", BitConverter.ToString(Binary).Replace("-",""));
        }

        public string Name { get; }
        public string Sid { get; }
        public byte[] Binary { get; }
        public byte[] BinaryFull { get; }

        public string BinaryString { get; }

        public override string ToString()
        {
            if (Sid.Length > 0)
                return String.Format("{0}: [{1}]  ({2})", Name, Sid, BinaryString);
            else
                return String.Format("{0}: ({1})", Name, BinaryString);
        }

        /// <summary>
        /// An all-zero or empty source yields an empty array.
        /// </summary>
        public static byte[] TrimLeadingZeros(byte[] source)
        {
            List<byte> buffer = new List<byte>();
            bool takeBytes = false;

            foreach (byte b in source)
            {
                if (!takeBytes)
                    takeBytes = b != 0;

                if (takeBytes)
                    buffer.Add(b);
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Builds an 85-byte array with the SID in the last BinaryLength bytes and zeros before it;
        /// a 28-byte SID starts at index 57.
        /// </summary>
        public static byte[] GetNetSqlAzmanBinarySid(SecurityIdentifier sid)
        {
            byte[] source = new byte[sid.BinaryLength];
            sid.GetBinaryForm(source, 0);

            //NetSqlAzman stores 85 bytes, so right-align the SID in the array
            byte[] result = new byte[85];
            // j starts at 85 minus BinaryLength, so the copy fills exactly the tail of the array.
            for (int i = 0, j = 85 - sid.BinaryLength; j < 85; i++, j++)
                result[j] = source[i];

            return result;
        }
    }
}
