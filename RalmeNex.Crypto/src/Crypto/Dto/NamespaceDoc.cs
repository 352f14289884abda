/*
 * Empty internal class in the DTO namespace, with no members.
 */
namespace RalmeNex.Crypto.Dto
{
    class NamespaceDoc
    {
    }
}
