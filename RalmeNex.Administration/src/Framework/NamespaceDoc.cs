using System.Runtime.CompilerServices;

namespace RalmeNex.Administration.Framework
{
    /// <exclude/>
    internal class NamespaceDoc
    {
    }
}
