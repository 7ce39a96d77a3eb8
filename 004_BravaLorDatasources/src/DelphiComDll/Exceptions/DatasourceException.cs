/*
 * An exception type with the four standard constructors; the other datasource exceptions do not
 * derive from it, so catching this one misses them.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.DelphiComDll.Exceptions
{
    public class DatasourceException : Exception
    {
        public DatasourceException()
        {
        }

        public DatasourceException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the exception that caused this one as InnerException.
        /// </summary>
        public DatasourceException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DatasourceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
