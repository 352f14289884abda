namespace RalmeNex.Runtime
{
    /// <summary>
    /// A collection of class identifiers (CLSID) that are utilized throughout the product suite.
    /// </summary>
    public static class CLSID
    {
        /// <summary>
        /// Globally unique identifier for the generic CLR strong name signed assemblies.
        /// </summary>
        public const string ClrStrongName = "B79B0ACD-F5CD-409b-B5A5-A16244610B92";

    }
}
