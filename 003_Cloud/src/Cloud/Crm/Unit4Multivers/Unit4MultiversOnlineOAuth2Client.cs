/*
 * A parameterless client that passes fixed values for the base URI, client id, client secret and
 * scope to its base class constructor, so callers supply no settings of their own.
 */
using Cloud.Crm.Unit4Multivers;

namespace Cloud.Crm.Unit4Multivers
{
    /// <summary>
    /// Unit4 Multivers online rest client
    /// </summary>
    public class Unit4MultiversOnlineOAuth2Client : Unit4MultiversOAuth2Client
    {
        private const string baseUri = "https://api.online.unit4.nl/V14";

        //Application ClientId
        private const string clientId = "YOUR_CLIENT_ID";

        //Application ClientSecret
        private const string clientSecret = "";

        /// <summary>
        /// Passed to the base class as the OAuth2 scope.
        /// </summary>
        private const string scope = "http://UNIT4.Multivers.API/Web/WebApi/*";

        private const string tokenEndPoint = "/OAuth/token";
        private const string authEndPoint = "/OAuth/Authorize";

        public Unit4MultiversOnlineOAuth2Client()
            : base(baseUri, clientId, clientSecret, scope)
        {
        }
    }
}
