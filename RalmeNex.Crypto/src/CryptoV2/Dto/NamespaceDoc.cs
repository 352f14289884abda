/*
 * Declares only an empty internal class with no members in this namespace.
 */
namespace RalmeNex.CryptoV2.Dto
{
    class NamespaceDoc
    {
    }
}
