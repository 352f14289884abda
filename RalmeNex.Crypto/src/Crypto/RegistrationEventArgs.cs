using System;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// A peer registered (Registered true) or unregistered with a <see cref="CryptoHost"/>.
    /// </summary>
    public class RegistrationEventArgs : EventArgs
    {
        public RegistrationEventArgs(string registrationContext, bool registered, PeerCommunicationState peerCommunicationState)
        {
            RegistrationContext = registrationContext;
            Registered = registered;
            PeerCommunicationState = peerCommunicationState;
        }

        public string RegistrationContext { get; private set; }

        public bool Registered { get; private set; }

        /// <summary>The peer; null when an unknown peer unregisters.</summary>
        public PeerCommunicationState PeerCommunicationState { get; private set; }
    }
}
