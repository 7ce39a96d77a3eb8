/*
 * An exception type that derives directly from Exception, apart from the other two datasource
 * exceptions, so a handler must catch it by name or as Exception.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.DelphiComDll.Exceptions
{
    public class DatasourceNotAuthorizedException : Exception
    {
        public DatasourceNotAuthorizedException()
        {
        }

        public DatasourceNotAuthorizedException(string message) : base(message)
        {
        }

        public DatasourceNotAuthorizedException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Restores a serialized instance through the base class.
        /// </summary>
        protected DatasourceNotAuthorizedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
