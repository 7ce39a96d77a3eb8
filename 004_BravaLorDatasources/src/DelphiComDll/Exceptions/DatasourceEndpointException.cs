/*
 * An exception type that derives directly from Exception, so catching DatasourceException does not
 * catch it.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.DelphiComDll.Exceptions
{
    public class DatasourceEndpointException : Exception
    {
        public DatasourceEndpointException()
        {
        }

        public DatasourceEndpointException(string message) : base(message)
        {
        }

        public DatasourceEndpointException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Used to restore a serialized instance; it only passes the data on to the base class.
        /// </summary>
        protected DatasourceEndpointException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
