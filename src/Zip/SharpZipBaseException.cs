using System;
using System.Runtime.Serialization;

namespace GameUpdater.Zip
{
    /// <summary>
    /// Common base for the zip library's exceptions, so one catch clause covers them all.
    /// [Serializable] together with the protected SerializationInfo constructor lets instances be
    /// serialized, for example across AppDomain boundaries.
    /// </summary>
    [Serializable]
    public class SharpZipBaseException : ApplicationException
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the SharpZipBaseException class.
        /// </summary>
        public SharpZipBaseException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SharpZipBaseException class with a specified error message.
        /// </summary>
        /// <param name="message">A message describing the exception.</param>
        public SharpZipBaseException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initialise a new instance of SharpZipBaseException.
        /// </summary>
        /// <param name="info"><see cref="SerializationInfo"/> for this exception.</param>
        /// <param name="context"><see cref="StreamingContext"/> whether to ignore or allow.</param>
        protected SharpZipBaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SharpZipBaseException class with a specified error 
        /// message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A message describing the exception.</param>
        /// <param name="innerException">The inner exception</param>
        public SharpZipBaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
        #endregion
    }
}
