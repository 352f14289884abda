/*
 * Declares the registration states and the contract for a monitor bound to a crypto host and
 * context.
 */
using System;

namespace RalmeNex.Crypto.Monitor
{
    public enum RegistrationStates
    {
        Active,
        Ignore,
        Pending,
        Unknown
    }

    public interface ICryptoMonitor
    {
        CryptoHost CryptoHost { get; }   
        string RegistrationContext { get; set; }

        DateTime CreationDate { get; }

        void Start();

        void Stop();
    }

}
