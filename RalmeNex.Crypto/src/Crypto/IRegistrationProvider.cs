using System.Collections.Generic;
using RalmeNex.Crypto.Registrators;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// This describes a heirarchical registrator.
    /// </summary>
    public interface IRegistrationProvider
    {
        /// <summary>
        /// This method provides and interaction point for the registration system.  When 
        /// invoked, it will take the registration context and use it to determine what
        /// <see cref="Registrator"/> to use to perform the registration.  The registration
        /// will then be processed and any errors will throw exceptions, while a negative
        /// response will return false.  If a clean registration is done, then true is returned.
        /// </summary>
        /// <param name="registration">The registration request.</param>
        /// <param name="source">The source of the registration.</param>
        bool Register(RegistrationRequest registration, string source);

        RegisteredEndPoint IsRegistered(string key);

        string ContextMajor { get; }

        string ContextMinor { get; }

        string EncodeContext(string major, string minor);
        /// <summary>
        /// EncodeContext builds one context string from a major and a minor part. DecodeContext
        /// takes such a string and returns nothing, so its result stays inside the provider.
        /// </summary>
        void DecodeContext(string context);

        bool UnRegister(string key);

        List<string> GetAllPossibleRegitrations(string rootPath, string context);
    }
}
