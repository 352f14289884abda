using System;

namespace RalmeNex.FileHandler
{
    /// <summary>
    /// The exception that is thrown when a file format is not valid.
    /// </summary>
    public class FileFormatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the FileFormatException class.
        /// </summary>
        private FileFormatException()
        { 
        }

        /// <summary>
        /// Initializes a new instance of the FileFormatException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public FileFormatException(string message)
            : base(message)
        { 
        }

        /// <summary>
        /// Initializes a new instance of the FileFormatException class with a specified error message and a reference to the inner exception that is the root cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public FileFormatException(string message, Exception innerException)
            : base(message, innerException)
        { 
        }
    }
}
