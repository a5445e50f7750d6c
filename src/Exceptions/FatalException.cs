using System;
using System.Runtime.Serialization;

namespace GraphConnector.Exceptions
{
    /// <summary>
    /// Fatal exception that is thrown if the failure is not transient.
    /// </summary>
    [Serializable]
    public class FatalException : Exception
    {
        /// <summary>
        /// Signals an error that retrying will not fix, as opposed to TransientException.
        /// </summary>
        public FatalException()
        {
        }

        public FatalException(string message) : base(message)
        {
        }

        public FatalException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This constructor lets the exception be deserialized, as the Serializable attribute
        /// requires.
        /// </summary>
        protected FatalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
