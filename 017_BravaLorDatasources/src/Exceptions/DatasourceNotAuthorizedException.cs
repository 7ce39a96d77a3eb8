using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Exceptions
{
    /// <summary>
    /// Subclass of the exception class. Indicates a Datasource not
    /// authorized exception
    /// </summary>
    public class DatasourceNotAuthorizedException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DatasourceNotAuthorizedException() { }

        /// <summary>
        /// Use this constructor to create a new Exception with a descriptive message.
        /// </summary>
        /// <param name="message">Message describing this Exception.</param>
        public DatasourceNotAuthorizedException(string message) : base(message) { }

        /// <summary>
        /// Used for exception chaining.
        /// </summary>
        /// <param name="message">Message describing this Exception.</param>
        /// <param name="inner">Exception that caused this Exception.</param>
        public DatasourceNotAuthorizedException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Serialization constructor. This type derives from Exception, not DatasourceException, so
        /// a catch of DatasourceException does not catch it.
        /// </summary>
        protected DatasourceNotAuthorizedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
