/*
 * Tracks the live state of one expected registration by extending Registration with current and
 * previous peer communication states, an activation state, and timestamps for first registration,
 * unregistration and notification. SetPeerCommunicationState drives every transition. A registered
 * call stores the state and records the first creation time once. An unregistered call moves the
 * current state into the previous slot and stamps the unregister and down-start times.
 * LastHeardFrom and ActivePeerCommunicationState read the current state first and fall back to the
 * previous one, so data from the last session stays visible after unregistering.
 */
using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RalmeNex.Crypto.Monitor
{
    public class ActiveRegistration : Registration
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ActiveRegistration));

        private DateTime? _downStarted = null;

        /// <summary>
        /// Only Context and RegistraionState are copied from reg; this() runs first and resets
        /// every tracking field to its default, so the copy starts as NotHeardFrom.
        /// </summary>
        public ActiveRegistration(Registration reg)
            : this()
        {
            base.Context = reg.Context;
            base.RegistraionState = reg.RegistraionState;
        }

        public ActiveRegistration()
        {
            AtivationState = ActiveRegistrationStates.NotHeardFrom;
            // DateTime.MinValue stands for "not set" here; SetPeerCommunicationState compares
            // OriginalRegistration against it to decide whether to record the first creation time.
            OriginalRegistration = DateTime.MinValue;
            Unregistered = DateTime.MinValue;
            PeerCommunicationState = null;
            PreviousPeerCommunicationState = null;
            NotificationSent = DateTime.MinValue;
            NotificationMessages = new List<NotificationMessage>();
        }

        public PeerCommunicationState PeerCommunicationState { get; set; }
        public PeerCommunicationState PreviousPeerCommunicationState { get; set; }

        /// <summary>
        /// Derived from the two stored states, so it is left out of JSON to avoid saving the same
        /// data twice.
        /// </summary>
        [JsonIgnore]
        public PeerCommunicationState ActivePeerCommunicationState
        {
            get
            {
                return PeerCommunicationState == null ? PreviousPeerCommunicationState : PeerCommunicationState;
            }
        }

        public ActiveRegistrationStates AtivationState { get; set; }
        public DateTime OriginalRegistration { get; set; }
        public DateTime Unregistered { get; set; }
        public DateTime NotificationSent { get; set; }
        public List<NotificationMessage> NotificationMessages { get; set; }
        public DateTime LastHeardFrom
        {
            get
            {
                // A fresh instance with neither state set returns DateTime.MinValue.
                if (PeerCommunicationState != null)
                {
                    return PeerCommunicationState.LastHeardFrom;
                }
                else if (PreviousPeerCommunicationState != null)
                {
                    return PreviousPeerCommunicationState.LastHeardFrom;
                }
                else
                    return DateTime.MinValue;
            }
        }

        public DateTime? DownStarted
        {
            get { return _downStarted; }
            set { _downStarted = value; }
        }

        public void SetPeerCommunicationState(PeerCommunicationState peerState, bool registred)
        {
            if (registred)
            {
                PeerCommunicationState = peerState;
                AtivationState = ActiveRegistrationStates.Registred;

                // Only the first registered call sets this, so later re-registrations keep the
                // earliest creation time.
                if (OriginalRegistration == DateTime.MinValue)
                {
                    OriginalRegistration = peerState.Created;
                }
            }
            else
            {
                // Copying before clearing keeps the last known state; two unregistered calls in a
                // row copy null into the previous slot.
                PreviousPeerCommunicationState = PeerCommunicationState;
                PeerCommunicationState = null;
                AtivationState = ActiveRegistrationStates.Unregistered;
                Unregistered = DateTime.Now;
                // DownStarted gets the same local-time value as Unregistered.
                DownStarted = Unregistered;
            }
        }
    }

    public enum ActiveRegistrationStates
    {
        NotHeardFrom,
        Registred,
        Unregistered
    }
}
