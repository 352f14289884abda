namespace RalmeNex.Crypto
{
    /// <summary>
    /// Empty internal type of the RalmeNex.Crypto namespace with no members.
    /// </summary>
    class NamespaceDoc {}
}
