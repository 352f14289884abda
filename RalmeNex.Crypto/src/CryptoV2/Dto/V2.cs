/*
 * Protobuf message contracts for the version-2 key and registration endpoints, each bound by a
 * Route attribute to a POST path. Registration and UnRegistration are the requests that
 * AsyncProtobufCryptoClient sends. Their ProtoMember numbers fix the wire layout that the
 * receiving side must share, so tags must not be reused or renumbered once in use. Each class also
 * exposes its own distinct static ProtoBufKey.
 */
using System;
using System.Reflection;
using RalmeNex.Rpc;
using ProtoBuf;
using ServiceStack.ServiceHost;

namespace RalmeNex.CryptoV2.Dto
{
    [Route("/publickeyV2", "POST")]
    [ProtoContract]
    public class PublicKey : AuditableRequest, IReturn<PublicKeyResponse>
    {
        /// <summary>
        /// PublicKey and SharedKey declare no fields of their own; they carry only what
        /// AuditableRequest defines.
        /// </summary>
        public static int ProtoBufKey
        {
            get { return 400; }
        }

    }

    [Route("/sharedkeyV2", "POST")]
    [ProtoContract]
    public class SharedKey : AuditableRequest, IReturn<SharedKeyResponse>
    {
        public static int ProtoBufKey
        {
            get { return 401; }
        }

    }

    [Route("/registrationV2", "POST")]
    [ProtoContract]
    public class Registration : ReturnableRequest<RegistrationResponse>
    {
        private string _version;

        public static int ProtoBufKey
        {
            get { return 402; }
        }

        /// <summary>
        /// Chains with a null version, so a Registration built without one carries the assembly
        /// file version.
        /// </summary>
        public Registration() : this(null) { }

        public Registration(string version)
        {
            // Blank or whitespace input counts as no version. The executing assembly is the one
            // that contains this class, so the version sent is that assembly file's version.
            if (String.IsNullOrEmpty(version) || String.IsNullOrWhiteSpace(version))
            {
                AssemblyData ad = new AssemblyData(Assembly.GetExecutingAssembly().Location);
                _version = ad.FileVersion.FileVersion;
            }
            else
            {
                _version = version;
            }
        }

        [ProtoMember(1)]
        public string RegistrationContext { get; set; }

        [ProtoMember(2)]
        public string PublicKeyXML { get; set; }
        [ProtoMember(3)]
        public string PublicKeyHash { get; set; }

        [ProtoMember(4)]
        public string Version
        {
            get { return _version; }
            // The setter lets a caller or the deserializer replace the default with a peer's
            // value.
            set { _version = value; }
        }

        [ProtoMember(5)]
        public string HostName { get; set; }

        [ProtoMember(6)]
        public TimeSpan RegistrationFrequency { get; set; }

        [ProtoMember(7)]
        public TimeSpan FileTransferFrequency { get; set; }

    }

    [Route("/unregistrationV2", "POST")]
    [ProtoContract]
    public class UnRegistration : ReturnableRequest<UnRegistrationResponse>
    {
        public static int ProtoBufKey
        {
            get { return 403; }
        }
        [ProtoMember(1)]
        public string RegistrationContext { get; set; }
        [ProtoMember(2)]
        public string PublicKeyHash { get; set; }

    }

}
