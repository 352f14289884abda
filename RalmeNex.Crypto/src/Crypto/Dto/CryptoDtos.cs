/*
 * Request and response contracts for the crypto web service. PublicKey and SharedKey are POST
 * bodies whose responses return a public key string and shared key bytes. Registration and
 * UnRegistration exchange a registration context together with an XML public key and its hash.
 * Each response class passes an optional request id to the shared Response base. The route
 * attributes map each request to its POST path, and IReturn or ReturnableRequest ties each request
 * to its response type.
 */
namespace RalmeNex.Crypto.Dto {
    using System;
    using System.Reflection;
    using RalmeNex.Web.Services.Common;
    using ServiceStack.ServiceHost;



    [Route("/publickey", "POST")]
    public class PublicKey : AuditableRequest, IReturn<PublicKeyResponse> {
        public PublicKey() {
        }
    }


    public class PublicKeyResponse : Response {
        /// <summary>
        /// Chains with a null request id, so a parameterless construction, such as one made by a
        /// deserializer, still runs the Response base constructor.
        /// </summary>
        public PublicKeyResponse() : 
                this(null) {
        }

        public PublicKeyResponse(string requestId) : 
                base(requestId) {
        }

        public string PublicKey {
            get;
            set;
        }
    }

	[Route("/sharedkey", "POST")]
	public class SharedKey : AuditableRequest, IReturn<SharedKeyResponse> {
        public SharedKey()
        {
        }
	}


	public class SharedKeyResponse : Response {
        public SharedKeyResponse() : 
                this(null) {
        }

        public SharedKeyResponse(string requestId) : 
                base(requestId) {
        }

        public byte[] SharedKey {
			get;
			set;
		}
	}





    [Route("/registration", "POST")]
    public class Registration : ReturnableRequest<RegistrationResponse> {
        
        private string _version;
        
        /// <summary>
        /// Passing null means a default-constructed registration reports the entry assembly's file
        /// version rather than no version.
        /// </summary>
        public Registration() : 
                this(null) {
        }
        
        /// <summary>
        /// A null, empty or whitespace version is replaced by the file version read from the entry
        /// assembly's location; any other value is stored as given.
        /// </summary>
        public Registration(string version) {
            if (((string.IsNullOrEmpty(version) == true) 
                        || (string.IsNullOrWhiteSpace(version) == true))) {
                AssemblyData assemblyData = new AssemblyData(Assembly.GetEntryAssembly().Location);
                _version = assemblyData.FileVersion.FileVersion;
            }
            else {
                _version = version;
            }
        }
        
        public string RegistrationContext {
            get;
            set;
        }
        
        public string PublicKeyXML {
            get;
            set;
        }
        
        public string PublicKeyHash {
            get;
            set;
        }
        
        public string Version {
            get {
                return _version;
            }
            set {
                _version = value;
            }
        }
    }


    public class RegistrationResponse : Response {
        public string PublicKeyXML {
            get;
            set;
        }
        
        public string PublicKeyHash {
            get;
            set;
        }
    }


    [Route("/unregistration", "POST")]
    public class UnRegistration : ReturnableRequest<UnRegistrationResponse> {
        public string RegistrationContext {
            get;
            set;
        }
        
        public string PublicKeyHash {
            get;
            set;
        }
    }


    public class UnRegistrationResponse : Response {
    }
}
