using System.Runtime.CompilerServices;

namespace RalmeNex.Administration.Providers
{
    /// <exclude/>
    internal class NamespaceDoc
    {
    }
}
