/*
 * Contract for hashing a byte array to a 32-bit unsigned value.
 */
namespace RalmeNex.Collections.Hashing
{
    public interface IHashFunction
    {
        uint ComputeHash(byte[] data);
    }
}
