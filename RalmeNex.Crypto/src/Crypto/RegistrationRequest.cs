/*
 * Carries what one side sends to register: its public key as XML and its hash, a version string,
 * context strings, network identity, and two timing intervals. Every property is plain get/set,
 * with no validation.
 */
using System;

using log4net;

namespace RalmeNex.Crypto
{
	public class RegistrationRequest
	{
        private static ILog _log = LogManager.GetLogger(typeof(RegistrationRequest));

		public RegistrationRequest() : this(null)
		{
		}

		public RegistrationRequest(string version)
		{
			// A null, empty or whitespace-only version falls back to the file version of the
			// executing assembly, read through AssemblyData.
			if(string.IsNullOrEmpty(version) || string.IsNullOrWhiteSpace(version))
			{
				AssemblyData data = new AssemblyData(System.Reflection.Assembly.GetExecutingAssembly().Location);
				Version = data.FileVersion.FileVersion;
			}
			else
			{
				Version = version;
			}
		}

		public string RegistrationContext { get; set; }
        public string CallingContext { get; set; }
		public string PublicKeyXML { get; set; }
		public string PublicKeyHash { get; set; }
		public string Version { get; set; }

		public string RemoteIp { get; set; }
		public string HostName { get; set; }

		public TimeSpan RegistrationFrequency { get; set; }
		public TimeSpan FileTransferFrequency { get; set; }
	}
}
