/*
 * Event data for a failed REST call, carrying the WebException that caused it plus a separate
 * message string, both fixed at construction.
 */
using System;
using System.Net;
using Cloud.Api.OAuth2.Authentication;

namespace Cloud.Api.Rest
{
    public class RestErrorEventArgs : EventArgs
    {
        private readonly WebException _error;

        public RestErrorEventArgs(WebException error, string errorMessage)
        {
            _error = error;
            ErrorMessage = errorMessage;
        }


        
        public string ErrorMessage
        {
            get;private set;
        }

        public WebException Error
        {
            get { return _error; }
        }
    }
}
