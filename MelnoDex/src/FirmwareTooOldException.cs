/*
 * Declares a serializable exception type that adds no fields or behavior of its own and only
 * forwards messages and inner exceptions to the base exception.
 */
using System;
using System.Runtime.Serialization;

namespace MelnoDex {

    [Serializable]
    public class FirmwareTooOldException : Exception {

        public FirmwareTooOldException(string message) : base(message) {

        }

        public FirmwareTooOldException() {

        }

        public FirmwareTooOldException(string message, Exception innerException) : base(message, innerException) {

        }

        /// <summary>
        /// Called during deserialization, this constructor hands the stored state to the base
        /// class, which restores the message and inner exception.
        /// </summary>
        protected FirmwareTooOldException(SerializationInfo info, StreamingContext context) : base(info, context) {

        }

    }

}
