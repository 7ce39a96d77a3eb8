using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Exceptions
{
    /// <summary>
    /// Subclass of the exception class. Indicates a Datasource Exception
    /// </summary>
    public class DatasourceException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DatasourceException() { }

        /// <summary>
        /// Use this constructor to create a new Exception with a descriptive message.
        /// </summary>
        /// <param name="message">Message describing this Exception.</param>
        public DatasourceException(string message) : base(message) { }

        /// <summary>
        /// Used for exception chaining.
        /// </summary>
        /// <param name="message">Message describing this Exception.</param>
        /// <param name="inner">Exception that caused this Exception.</param>
        public DatasourceException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Serialization constructor, needed so the exception can be carried across serialization
        /// boundaries.
        /// </summary>
        protected DatasourceException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
