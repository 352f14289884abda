/*
 * Empty internal class in the configuration namespace, with no members.
 */
namespace RalmeNex.Crypto.Configuration
{
    class NamespaceDoc
    {
    }
}
