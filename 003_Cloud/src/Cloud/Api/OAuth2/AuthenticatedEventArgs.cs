/*
 * Event data that hands a refresh token string to handlers once authentication has completed.
 */
using System;
using Cloud.Api.OAuth2.Authentication;

namespace Cloud.Api.OAuth2
{
    public class AuthenticatedEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor and exposed read-only through RefreshToken.
        /// </summary>
        private readonly string _refreshtoken;

        public AuthenticatedEventArgs(string RefreshToken)
            : base()
        {
            _refreshtoken = RefreshToken;
        }

        public string RefreshToken

        {
            get { return _refreshtoken;  }
        }
    }
}
