using System;
using System.Runtime.Serialization;

namespace Ralvira
{
    /// <summary>
    /// Represents an exception that occurs while the Ralvira client library is processing a request.
    /// </summary>
    public class RalviraException : Exception, ISerializable
    {
        //============================================================
        #region --------================ Constructors ==================
        //============================================================

        /// <summary>
        /// Initializes a new instance of the RalviraException class.
        /// </summary>
        public RalviraException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RalviraException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public RalviraException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RalviraException class with a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public RalviraException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data. The base type restores the message and
        /// inner exception, and this type adds no fields of its own. It is protected, so only the
        /// serialization runtime and derived types call it.
        /// </summary>
        protected RalviraException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

        //============================================================
    }
}
