/*
 * Admits or forgets a peer for one registration context. Register asks the registrator first, then
 * stores a new peer state in the process-wide ServiceLocator.KeySet and answers with that key
 * set's own public key. UnRegister releases the context and removes the peer by the hash the
 * caller supplies. Both paths notify subscribers only after the key set has changed, so a handler
 * sees the new state.
 */
using System;
using System.Net;
using log4net;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// The server side of the key exchange for one registration context: a peer that its
    /// registrator admits becomes known in <see cref="ServiceLocator.KeySet"/> under the hash of its
    /// public key, and gets this side's public key back; unregistering forgets it. Both raise an
    /// event for the registration monitor.
    /// </summary>
    public class CryptoHost
    {
        private static ILog _log = LogManager.GetLogger(typeof(CryptoHost));

        private readonly IRegistrationProvider _registrator;

        public CryptoHost(IRegistrationProvider registrator)
        {
            _registrator = registrator;
        }

        public event EventHandler<RegistrationEventArgs> RegisteredEvent;

        public event EventHandler<RegistrationEventArgs> UnRegisteredEvent;

        /// <exception cref="UnauthorizedAccessException">The registrator refuses the peer.</exception>
        public RegistrationResponse Register(RegistrationRequest request)
        {
            // The remote IP doubles as the registration source. A refusal throws before anything
            // is stored or raised, so a refused peer leaves no trace.
            if (!_registrator.Register(request, request.RemoteIp))
                throw new UnauthorizedAccessException(string.Format("Registration of context [{0}] from [{1}] refused.",
                    request.RegistrationContext, request.RemoteIp));

            var peer = new PeerCommunicationState(request.PublicKeyXML, 0, null, request.RegistrationContext, request.HostName,
                request.RegistrationFrequency, request.FileTransferFrequency);
            IPAddress address;
            if (IPAddress.TryParse(request.RemoteIp, out address))
                peer.IPAddress = address;

            KeySet keySet = ServiceLocator.KeySet;
            // Keyed by the hash the peer state holds, not by request.PublicKeyHash. Assigning
            // through the indexer replaces any earlier entry, so registering the same key again
            // overwrites its state instead of failing.
            keySet.PeerKeys[peer.PublicKeyHash] = peer;
            if (_log.IsDebugEnabled)
                _log.DebugFormat("Registered peer {0}", peer);

            // Copying the delegate first keeps a concurrent unsubscribe from nulling it between
            // the check and the call.
            EventHandler<RegistrationEventArgs> registered = RegisteredEvent;
            if (registered != null)
                registered(this, new RegistrationEventArgs(request.RegistrationContext, true, peer));

            return new RegistrationResponse { PublicKeyXML = keySet.PublicKeyXML, PublicKeyHash = keySet.PublicKeyHash };
        }

        public UnRegistrationResponse UnRegister(UnRegistrationRequest request)
        {
            // The registrator's result is ignored; removal and the event follow either way.
            _registrator.UnRegister(request.RegistrationContext);

            PeerCommunicationState peer = null;
            // With no hash nothing is removed and the event carries a null peer, as it also does
            // when the hash was not known.
            if (request.PublicKeyHash != null)
                ServiceLocator.KeySet.PeerKeys.TryRemove(request.PublicKeyHash, out peer);
            if (_log.IsDebugEnabled)
                _log.DebugFormat("Unregistered context [{0}] key hash [{1}]; known peer: {2}", request.RegistrationContext, request.PublicKeyHash, peer != null);

            EventHandler<RegistrationEventArgs> unregistered = UnRegisteredEvent;
            if (unregistered != null)
                unregistered(this, new RegistrationEventArgs(request.RegistrationContext, false, peer));

            return new UnRegistrationResponse();
        }
    }
}
