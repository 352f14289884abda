/*
 * Holds a public key in XML form and its hash as plain settable properties.
 */
using log4net;

namespace RalmeNex.Crypto
{
	public class RegistrationResponse
	{
        private static ILog _log = LogManager.GetLogger(typeof(RegistrationResponse));
		public RegistrationResponse() { }

		public string PublicKeyXML { get; set; }
		public string PublicKeyHash { get; set; }
	}
}
