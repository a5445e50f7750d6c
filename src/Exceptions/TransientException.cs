using System;
using System.Runtime.Serialization;

namespace GraphConnector.Exceptions
{
    /// <summary>
    /// Exception that is thrown if a transient error is encountered.
    /// </summary>
    [Serializable]
    public class TransientException : Exception
    {
        /// <summary>
        /// Signals an error that may succeed if retried, as opposed to FatalException.
        /// </summary>
        public TransientException()
        {
        }

        public TransientException(string message) : base(message)
        {
        }

        public TransientException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This constructor lets the exception be deserialized, as the Serializable attribute
        /// requires.
        /// </summary>
        protected TransientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
