/*
 * Empty internal class with only a public parameterless constructor.
 */
using System.Configuration;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}
