using System;

using RalmeNex;
using RalmeNex.Logic;
using RalmeNex.Cmd;

namespace RalmeNex.Transfer.FTP
{
    // library doc comment
    /// <summary>
    /// NamespaceDoc acts as placeholder for storing additional information that cannot go anywhere else.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is a work-around for the current DocProject implementation.
    /// Connect is to additional information not contained within the other comment blocks inside the Assembly, Class, Interface, Delegate, and Member comment tags.
    /// </para>
    /// </remarks>
    internal class NamespaceDoc
    {
    }

}
