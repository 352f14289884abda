/*
 * Reads fixed-size integers and byte blocks from a stream in a byte order the caller chooses. Each
 * reader fills a new buffer through ReadFully, which throws EndOfStreamException if the stream
 * ends early. OrderByEndianness then reverses the bytes when the requested order differs from the
 * machine's, so BitConverter decodes them as native values. No state is shared between calls, and
 * each call consumes exactly as many bytes as it decodes.
 */
using System;
using System.IO;
using System.Linq;


namespace RalmeNex.FileHandler
{
    public static class BitStreamReader
    {
        #region read
        public static Int32 ReadInt(Stream stream, bool littleEndian)
        {
            byte[] buffer = new byte[4];
            ReadFully(stream, buffer);
            // Example: the big-endian bytes 00 00 01 00 on a little-endian machine are reversed to
            // 00 01 00 00, which ToInt32 reads as 256.
            OrderByEndianness(buffer, littleEndian);
            return (Int32)BitConverter.ToInt32(buffer, 0);
        }

        public static uint ReadUInt(Stream stream, bool littleEndian)
        {
            byte[] buffer = new byte[4];
            ReadFully(stream, buffer);
            OrderByEndianness(buffer, littleEndian);
            return (uint)BitConverter.ToUInt32(buffer, 0);
        }

        public static short ReadShort(Stream stream, bool littleEndian)
        {
            byte[] buffer = new byte[2];
            ReadFully(stream, buffer);
            OrderByEndianness(buffer, littleEndian);
            return (short)BitConverter.ToInt16(buffer, 0);
        }

        public static ushort ReadUShort(Stream stream, bool littleEndian)
        {
            byte[] buffer = new byte[2];
            ReadFully(stream, buffer);
            OrderByEndianness(buffer, littleEndian);
            return (ushort)BitConverter.ToUInt16(buffer, 0);
        }

        public static byte[] ReadBytes(Stream stream, int length, bool? littleEndian)
        {
            byte[] buffer = new byte[length];
            ReadFully(stream, buffer);

            // A null littleEndian leaves the bytes in stream order; otherwise the whole block is
            // reversed as one value, not element by element.
            if (littleEndian != null)
                OrderByEndianness(buffer, (bool)littleEndian);

            return buffer;
        }

        /// <summary>
        /// Read may return fewer bytes than asked for, so it is repeated until the buffer is
        /// full; reaching the end of the stream before that fails.
        /// </summary>
        private static void ReadFully(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int count = stream.Read(buffer, total, buffer.Length - total);
                if (count == 0)
                    throw new EndOfStreamException();
                total += count;
            }
        }
        #endregion

        #region endianness
        /// <summary>
        /// Reverses in place only when the requested order differs from
        /// BitConverter.IsLittleEndian; one call serves both directions because a reversal undoes
        /// itself.
        /// </summary>
        public static void OrderByEndianness(byte[] data, bool littleEndian)
        {
            #region native architecture to endianness
            //will reverse the endianness of the buffer
            if (BitConverter.IsLittleEndian)
            {
                if (!littleEndian)
                {
                    Array.Reverse(data);
                }
            }
            else
            {
                if (littleEndian)
                {
                    Array.Reverse(data);
                }
            }
            #endregion
        }
        #endregion

    }
}
