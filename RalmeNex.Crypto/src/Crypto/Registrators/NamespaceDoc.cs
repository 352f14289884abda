/*
 * Empty placeholder class with no members in the registrators namespace.
 */
namespace RalmeNex.Crypto.Registrators {
    
    
    class NamespaceDoc {
    }
}
