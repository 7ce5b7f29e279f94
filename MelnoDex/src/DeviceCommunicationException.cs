using System;

namespace MelnoDex
{
    /// <summary>
    /// This exception is thrown when communication with the device fails.
    /// </summary>
    [Serializable()]
	public class DeviceCommunicationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DeviceCommunicationException class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for this exception.</param>
        public DeviceCommunicationException(String message):base(message) {
		}

        /// <summary>
        /// Initializes a new instance of the DeviceCommunicationException class.
        /// </summary>
        public DeviceCommunicationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceCommunicationException class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for this exception.</param>
        /// <param name="innerException">The inner exception, which provides more details about the error.</param>
        public DeviceCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceCommunicationException class.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Streaming context.</param>
        protected DeviceCommunicationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
