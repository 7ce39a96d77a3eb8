using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Exceptions
{
    /// <summary>
    /// Subclass of the exception class. Indicates a Datasource Exception
    /// </summary>
    public class DatasourceEndpointException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DatasourceEndpointException() { }

        /// <summary>
        /// Use this constructor to create a new Exception with a descriptive message.
        /// </summary>
        /// <param name="message">Message describing this Exception.</param>
        public DatasourceEndpointException(string message) : base(message) { }

        /// <summary>
        /// Used for exception chaining.
        /// </summary>
        /// <param name="message">Message describing this Exception.</param>
        /// <param name="inner">Exception that caused this Exception.</param>
        public DatasourceEndpointException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Lets the exception be rebuilt during runtime serialization, for example across
        /// application domains.
        /// </summary>
        protected DatasourceEndpointException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
