using System;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    /// <summary>
    /// Thrown when the service refuses the credentials of the settings.
    /// </summary>
    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException(string message) : base(message)
        {
        }
    }
}
