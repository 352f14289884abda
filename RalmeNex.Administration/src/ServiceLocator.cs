/*
 * Gives static access to the administration and key-set providers by forwarding each call to one
 * shared factory held in a static field.
 */
namespace RalmeNex.Administration
{
    public class ServiceLocator
    {
        private static StaticAdministrationProviderFactory _factory = new StaticAdministrationProviderFactory();

        #region Methods

        public static IAdministrationDataProvider GetAdministrationProvider()
        {
            return _factory.GetAdministrationProvider();
        }

        public static RalmeNex.Crypto.IKeySetProvider GetKeySetProvider()
        {
            return _factory.GetKeySetProvider();
        }

        #endregion
    }
}
