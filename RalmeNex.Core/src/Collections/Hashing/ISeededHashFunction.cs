/*
 * Extends IHashFunction with an overload that also takes a 32-bit seed.
 */
namespace RalmeNex.Collections.Hashing
{
    public interface ISeededHashFunction : IHashFunction
    {
        uint ComputeHash(byte[] data, uint seed);
    }
}
