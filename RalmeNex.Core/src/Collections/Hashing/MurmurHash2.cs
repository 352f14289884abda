namespace RalmeNex.Collections.Hashing
{
    /// <summary>
    /// MurmurHash2, 32-bit: a fast non-cryptographic hash.
    /// </summary>
    public class MurmurHash2 : ISeededHashFunction
    {
        public uint ComputeHash(byte[] data)
        {
            // A fixed seed, so this overload gives the same hash for the same bytes on every run.
            return ComputeHash(data, 0xc58f1a7b);
        }

        public uint ComputeHash(byte[] data, uint seed)
        {
            const uint m = 0x5bd1e995;
            const int r = 24;
            int length = data.Length;
            uint h = seed ^ (uint)length;
            int i = 0;
            for (; length - i >= 4; i += 4)
            {
                // Blocks are read little-endian regardless of the platform's byte order.
                uint k = (uint)(data[i] | data[i + 1] << 8 | data[i + 2] << 16 | data[i + 3] << 24);
                k *= m;
                k ^= k >> r;
                k *= m;
                h = h * m ^ k;
            }
            // The cases fall through, so every one of the one to three leftover bytes is mixed in.
            switch (length - i)
            {
                case 3: h ^= (uint)data[i + 2] << 16; goto case 2;
                case 2: h ^= (uint)data[i + 1] << 8; goto case 1;
                case 1: h ^= data[i]; h *= m; break;
            }
            h ^= h >> 13;
            h *= m;
            h ^= h >> 15;
            return h;
        }
    }
}
