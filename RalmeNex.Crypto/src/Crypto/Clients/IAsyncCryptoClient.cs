using System;
using System.Linq;
using System.Threading.Tasks;

namespace RalmeNex.Crypto.Clients
{
    /// <summary>
    /// The registration states.
    /// </summary>
    public enum RegistrationStates
    {
        /// <summary>
        /// Declared first, so this is the value (zero) of a RegistrationStates field that was never
        /// assigned.
        /// </summary>
        Unregsitered,
        /// <summary>
        /// The values take the numbers 0 to 4 in declaration order. Inserting a value in the middle
        /// renumbers every value after it, which matters wherever the number is stored, sent or
        /// compared instead of the name.
        /// </summary>
        Registering,
        Registered,
        Unregsitering,
        /// <summary>
        /// The interface doc ties the non-blocking Register overload to RegistrationChanged, so
        /// each change of this state is expected to be reported through that event.
        /// </summary>
        Failed
    }

    /// <summary>
    /// Event postback for a registration state change.
    /// </summary>
    public delegate void RegistrationStateChangeHandler(object sender, RegistrationStateChangeEventArgs e);

    /// <summary>
    /// This is an asynchronous cryptography client.  It will provide
    /// for the ability to fully manage interaction with a cryptography
    /// endpoint, including the ability to register, unregister, send
    /// secured messages, and manage shared key exchange.
    /// </summary>
    public interface IAsyncCryptoClient
    {
        /// <summary>
        /// A form of registering with the cryptography endpoint 
        /// that has the ability to enable other endpoint specific
        /// features.
        /// </summary>
        /// <remarks>
        /// Use context to expose endpoint specific action and encoding
        /// lists.
        /// </remarks>
        /// <param name="context">The registration context.</param>
        /// <param name="registrationFrequency">How often to renew registration.</param>
        /// <param name="hostName">The optional, host name of the server.</param>
        /// <param name="fileTransferFrequency">How often to transfer files.</param>
        /// <returns>True if registration was successful; false otherwise.</returns>
        Task<bool> Register(
			string context, 
            string hostName, 
            TimeSpan registrationFrequency, 
            TimeSpan fileTransferFrequency
            );

        /// <summary>
        /// A form of registering with the cryptography endpoint 
        /// that has the ability to enable other endpoint specific
        /// features as well as key exchange.
        /// </summary>
        /// <remarks>
        /// Use context to expose endpoint specific action and encoding
        /// lists.
        /// 
        /// This method returns immediately and interacts with the
        /// <see cref="IAsyncCryptoClient.RegistrationChanged"/> event.
        /// </remarks>
        /// <param name="context">The registration context.</param>
        /// <param name="registrationFrequency">How often to renew registration.</param>
        /// <param name="hostName">The optional, host name of the server.</param>
        /// <param name="fileTransferFrequency">How often to transfer files.</param>
        void Register(
            string context,
            TimeSpan registrationFrequency,
            string hostName,
            TimeSpan fileTransferFrequency);

        /// <summary>
        /// Unregister from the cryptography service.
        /// </summary>
        /// <returns></returns>
        Task<bool> Unregister(string context);

        /// <summary>
        /// Unregister from the cryptography service... blocking.
        /// </summary>
        /// <returns></returns>
        bool UnregisterBlocking(string context);

        /// <summary>
        /// A method that sets up shared key cryptography in a synchronous call.
        /// It has all of the options and functionality sapient in registration, and
        /// is more verbose than that of the overloaded methods.
        /// </summary>
        /// <param name="context">The communication context.</param>
        /// <returns>True if registered, false otherwise.</returns>
        Task<bool> RegisterAndExchangeKeys(string context);

        /// <summary>
        /// Gets an enumerated value that describes the registration state.
        /// </summary>
        RegistrationStates RegistrationState { get; }

        /// <summary>
        /// Event for registration state changes.
        /// </summary>
        event RegistrationStateChangeHandler RegistrationChanged;
    }
}
