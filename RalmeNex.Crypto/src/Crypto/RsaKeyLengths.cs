namespace RalmeNex.Crypto
{
    /// <summary>
    /// This class defines the valid common lenghts for asymmetric cryptography
    /// in C#.
    /// </summary>
    public enum RsaKeyLengths
    {
        /// <summary>
        /// Each value equals its key size in bits, so casting to int gives the size.
        /// </summary>
        Bit1024 = 1024,
        Bit2048 = 2048,
        Bit4096 = 4096
    }
}
