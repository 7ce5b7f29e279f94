using System;

namespace MelnoDex
{
    /// <summary>
    /// This exception is thrown when the device memory cannot store any more data.
    /// </summary>
    [Serializable()]
	public class DeviceMemoryFullException : SystemException
    {
        /// <summary>
        /// Initializes a new instance of the DeviceMemoryFullException class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for this exception.</param>
        public DeviceMemoryFullException(String message):base(message) {
		}

        /// <summary>
        /// Initializes a new instance of the DeviceMemoryFullException class.
        /// </summary>
        public DeviceMemoryFullException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceMemoryFullException class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for this exception.</param>
        /// <param name="innerException">The inner exception, which provides more details about the error.</param>
        public DeviceMemoryFullException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceMemoryFullException class.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Streaming context.</param>
        protected DeviceMemoryFullException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
