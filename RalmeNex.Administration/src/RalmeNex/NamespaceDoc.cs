/*
 * Empty classes that give these two namespaces one type each.
 */
namespace RalmeNex {
    class NamespaceDoc { }
}

namespace RalmeNex.Administration {
    class NamespaceDoc { }
}
