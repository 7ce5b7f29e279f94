using System;

namespace MelnoDex
{
    /// <summary>
    /// This exception is thrown when you try load a firmware file (.hex/.renvora) to a device that is either incompatible, or already has the specified firmware version.
    /// </summary>
    [Serializable()]
	public class InvalidFirmwareException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the InvalidFirmwareException class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for this exception.</param>
        public InvalidFirmwareException(String message):base(message) {
		}

        /// <summary>
        /// Initializes a new instance of the InvalidFirmwareException class.
        /// </summary>
        public InvalidFirmwareException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the InvalidFirmwareException class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for this exception.</param>
        /// <param name="innerException">The inner exception, which provides more details about the error.</param>
        public InvalidFirmwareException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the InvalidFirmwareException class.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Streaming context.</param>
        protected InvalidFirmwareException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
