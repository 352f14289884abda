using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// A known peer: its public key (XML, from which its hash comes), how and from where it
    /// registered, and when it was last heard from. It is saved as JSON (peer files, the
    /// registration monitor), so every value is a public property.
    /// </summary>
    public class PeerCommunicationState
    {
        private int _messagesIn;

        public PeerCommunicationState()
        {
            Created = DateTime.Now;
            LastHeardFrom = Created;
        }

        public PeerCommunicationState(string publicKeyXml, int messagesIn)
            : this(publicKeyXml, messagesIn, null, null, null, TimeSpan.Zero, TimeSpan.Zero)
        {
        }

        public PeerCommunicationState(string publicKeyXml, int messagesIn, string baseUri, string registrationContext, string hostName,
            TimeSpan registrationFrequency, TimeSpan fileTransferFrequency)
            : this()
        {
            PublicKeyXML = publicKeyXml;
            _messagesIn = messagesIn;
            BaseUri = baseUri;
            Context = registrationContext;
            HostName = hostName;
            RegistrationFrequency = registrationFrequency;
            FileTransferFrequency = fileTransferFrequency;
        }

        public string PublicKeyXML { get; set; }

        /// <summary>The hash of the public key, under which the key set keeps this peer.</summary>
        public string PublicKeyHash
        {
            get { return string.IsNullOrEmpty(PublicKeyXML) ? null : RsaUtils.GetPublicKeyHash(PublicKey()); }
        }

        /// <summary>The peer's registration context.</summary>
        public string Context { get; set; }
        public string HostName { get; set; }
        /// <summary>The address at which this side reached the peer (a client's server).</summary>
        public string BaseUri { get; set; }
        /// <summary>The address from which the peer registered.</summary>
        public IPAddress IPAddress { get; set; }
        public TimeSpan RegistrationFrequency { get; set; }
        public TimeSpan FileTransferFrequency { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastHeardFrom { get; set; }

        public int MessagesIn
        {
            get { return _messagesIn; }
            set { _messagesIn = value; }
        }

        /// <summary>The peer's public key, to encrypt to it and to verify what it signed.</summary>
        public RSA PublicKey()
        {
            RSA rsa = RSA.Create();
            rsa.FromXmlString(PublicKeyXML);
            return rsa;
        }

        /// <summary>Counts a message received from the peer, which is heard from now.</summary>
        public void IncrementMessageInCounter()
        {
            Interlocked.Increment(ref _messagesIn);
            LastHeardFrom = DateTime.Now;
        }

        public override string ToString()
        {
            return string.Format("context [{0}] host [{1}] address [{2}] uri [{3}] key hash [{4}] registration every [{5}] file transfer every [{6}] created [{7:o}] last heard from [{8:o}] messages in [{9}]",
                Context, HostName, IPAddress, BaseUri, PublicKeyHash, RegistrationFrequency, FileTransferFrequency, Created, LastHeardFrom, MessagesIn);
        }
    }
}
