using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// This exception type indicates a fatal error during initialization.
    /// The exception should propagate to kernel level, where it should be
    /// caught and result in a full application shutdown.
    /// </summary>
    public class InitializationException : Exception
    {
        /// <summary>
        /// Constructor without inner exception.
        /// </summary>
        /// <param name="message">A message that describes the exception.</param>
        public InitializationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">A message that describes the exception.</param>
        /// <param name="ex">A nested exception. May not be null.</param>
        public InitializationException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
