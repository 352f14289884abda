using System.Runtime.CompilerServices;

namespace RalmeNex
{
    /// <exclude/>
    internal class NamespaceDoc
    {
    }
}
