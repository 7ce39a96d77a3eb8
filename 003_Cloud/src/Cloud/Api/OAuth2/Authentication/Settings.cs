/*
 * Immutable OAuth2 configuration: Settings pairs a server part with a client part. The server part
 * holds the base URI, the redirect URI and the token, approval and authentication endpoints. The
 * client part holds the client id, scope and secret. Every value is fixed in a constructor and
 * only read afterwards, so changing one means building new objects.
 */
namespace Cloud.Api.OAuth2.Authentication
{
    public class Settings 
    {
        /// <summary>
        /// Stores both parts exactly as given; nothing is checked for null.
        /// </summary>
        public Settings(ServerAuthenticationSettings server, ClientAuthenticationSettings client)
        {
            Server = server;
            Client = client;
        }

        public ServerAuthenticationSettings Server
        {
            get;
            private set;
        }

        public ClientAuthenticationSettings Client
        {
            get;
            private set;
        }


    }


    /// <summary>
    /// The ExactOnline client passes null for the approval endpoint, so code reading
    /// ApprovalEndPoint must cope with null.
    /// </summary>
    public class ServerAuthenticationSettings
    {
        private readonly string _baseUri;
        private readonly string _redirectUri;
        private readonly string _tokenEndPoint;
        private readonly string _approvalEndPoint;

        private readonly string _authenticationEndPoint;

        /// <summary>
        /// Endpoint values are stored unchanged; the shown caller passes paths relative to the base
        /// URI, such as /api/oauth2/token, and nothing here joins them to it.
        /// </summary>
        public ServerAuthenticationSettings(string baseUri, string redirectUri, 
                                            string tokenEndPoint, string approvalEndPoint, 
                                            string authenticationEndPoint)
        {
            _baseUri = baseUri;
            _redirectUri = redirectUri;
            _tokenEndPoint = tokenEndPoint;
            _approvalEndPoint = approvalEndPoint;
            _authenticationEndPoint = authenticationEndPoint;
        }

        public string BaseUri
        {
            get { return _baseUri; }
        }

        public string RedirectUri
        {
            get { return _redirectUri;  }
        }

        public string TokenEndPoint
        {
            get { return _tokenEndPoint;  }
        }

        public string ApprovalEndPoint
        {
            get { return _approvalEndPoint;  }
        }

        public string AuthenticationEndPoint
        {
            get { return _authenticationEndPoint; }
        }


    }

    public class ClientAuthenticationSettings
    {
        private readonly string _clientId;
        private readonly string _scope;
        private readonly string _secret;
        /// <summary>
        /// Scope may be an empty string, as the ExactOnline client passes; the secret is kept as
        /// plain text in memory.
        /// </summary>
        public ClientAuthenticationSettings(string clientId, string scope, string secret)
        {
            _clientId = clientId;
            _scope = scope;
            _secret = secret;
        }

        public string ClientId
        {
            get { return _clientId; }
        }

        public string Scope
        {
            get { return _scope;  }
        }

        public string Secret
        {
            get { return _secret; }
        }
    }

}
