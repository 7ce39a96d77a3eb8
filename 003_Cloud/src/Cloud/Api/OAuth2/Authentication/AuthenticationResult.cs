/*
 * Holds an OAuth2 token response whose snake_case properties mirror the standard token fields, and
 * derives the expiry time from the moment the object was constructed.
 */
using System;

namespace Cloud.Api.OAuth2.Authentication
{
    public class AuthenticationResult
    {
        private readonly DateTime _aquiredAt;

        public AuthenticationResult()
        {
            _aquiredAt = DateTime.UtcNow;
        }



        public string access_token
        {
            get; set;
        }

        public string token_type
        {
            get; set;
        }

        public int expires_in
        {
            get; set;
        }

        public string refresh_token
        {
            get; set;
        }

        public DateTime AquiredAt
        {
            get { return _aquiredAt;  }
        }

        public DateTime ExpiresAt
        {
            // Expiry counts from construction, not from when the server issued the token; for
            // example, built at 10:00:00 UTC with expires_in 3600 it expires at 11:00:00.
            get { return _aquiredAt + TimeSpan.FromSeconds(expires_in);  }
        }

        public bool IsExpired
        {
            get { return DateTime.UtcNow > ExpiresAt; }
        }
    }
}
