using System;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// The configured registrator type could not be made into an <see cref="IRegistrationProvider"/>.
    /// </summary>
    public class InvalidRegistratorException : Exception
    {
        public InvalidRegistratorException(string message)
            : base(message)
        {
        }
    }
}
