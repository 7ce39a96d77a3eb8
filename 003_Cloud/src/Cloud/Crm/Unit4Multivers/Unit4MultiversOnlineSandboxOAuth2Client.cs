/*
 * Configures the Unit4 Multivers client for the online sandbox by passing a fixed base URI, client
 * id, secret and API scope to the base constructor.
 */
using Cloud.General;
using Unit4MultiversDatasourceDll.Model;

namespace Cloud.Crm.Unit4Multivers
{
    public class Unit4MultiversOnlineSandboxOAuth2Client : Unit4MultiversOAuth2Client
    {

        private const string baseUri = "https://sandbox.api.online.unit4.nl/V14";

       private const string clientId = "YOUR_CLIENT_ID";
       private const string clientSecret = "YOUR_CLIENT_SECRET";

        private const string scope = "http://UNIT4.Multivers.API/Web/WebApi/*";
        private const string tokenEndPoint = "/OAuth/token";
        private const string authEndPoint = "/OAuth/Authorize";

        /// <summary>
        /// Takes no arguments, so every instance targets the same sandbox URI, credentials and
        /// scope.
        /// </summary>
        public Unit4MultiversOnlineSandboxOAuth2Client ()
            : base(baseUri, clientId, clientSecret, scope)
        {

        }
    }
}
