using System;

namespace MelnoDex
{
    /// <summary>
    /// This exception is thrown when a device could not be found, for example when the specified ports are not available or the device is not powered on
    /// </summary>
    [Serializable()]
	public class DeviceNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DeviceNotFoundException class.
        /// </summary>
        /// <param name="message">The error message stating which device can not be accessed.</param>
        public DeviceNotFoundException(String message):base(message) {
		}

        /// <summary>
        /// Initializes a new instance of the DeviceNotFoundException class.
        /// </summary>
        public DeviceNotFoundException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceNotFoundException class.
        /// </summary>
        /// <param name="message">The error message stating which device can not be accessed.</param>
        /// <param name="innerException">The inner exception, which provides more details about the error.</param>
        public DeviceNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceNotFoundException class.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Streaming context.</param>
        protected DeviceNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
