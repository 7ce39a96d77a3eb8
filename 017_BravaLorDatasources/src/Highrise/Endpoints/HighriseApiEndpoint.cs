/*
 * Base class for endpoints that read XML from a remote web API. requestXmlData builds an HTTPS
 * address from the base address and a page with optional query. It sends a GET with a Basic
 * authorization header built from the token and returns the parsed XDocument. Derived endpoints
 * supply paging through RecordsPerRequest, HasNext and the GetNext methods, and can read fields
 * with GetElementValue.
 */
using System;
using System.Net;
using System.Xml.Linq;
using System.Text;
using System.Collections.Generic;
using BravaLor.Datasources.Support;
using System.Linq;
using BravaLor.Datasources.Exceptions;

namespace BravaLor.Datasources.Highrise.Endpoints
{
    public abstract class HighriseApiEndpoint : DatasourceEndpoint
    {
        protected string _baseUri;

        private string _token;

        public abstract override IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion);
        public abstract override IEnumerable<string> GetNextJsonReplicationData(int Portion);

        public abstract override bool HasNext { get; }

        public abstract int RecordsPerRequest { get; }

        public HighriseApiEndpoint(string BaseUri, string Token) : base()
        {
            _baseUri = BaseUri;
            _token = Token;
        }

        /// <summary>
        /// Extract individual xml data.
        /// </summary>
        public static string GetElementValue(XContainer element, string name)
        {
            // A missing container or child gives an empty string instead of null, so callers can
            // use the result without checks.
            if (element == null || element.Element(name) == null)
            {
                return string.Empty;
            }

            return element.Element(name).Value;
        }


        protected XDocument requestXmlData(string apiXmlPage)
        {
            if (apiXmlPage == null)
            {
                throw new ArgumentNullException();
            }

            fireLog(Support.LogLevel.Debug, "requestXmlData BaseUri: " + _baseUri + ", apiXmlPage:" + apiXmlPage);

            var uriBuilder = new UriBuilder(_baseUri);
            uriBuilder.Scheme = "https";
            uriBuilder.Port = 443;
            // The page is split at '?': "people.xml?n=25" gives path "people.xml" and query
            // "n=25". Scheme and port are forced to https and 443 whatever the base address says.
            uriBuilder.Path = apiXmlPage.Split('?')[0];
            uriBuilder.Query = apiXmlPage.Contains("?") ? apiXmlPage.Split('?')[1] : string.Empty;

            fireLog(Support.LogLevel.Trace, "Build valid URI and force to connect via https port 443 as: " + uriBuilder.ToString());

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uriBuilder.ToString());
            httpRequest.Accept = "text/xml";
            // Every request carries the same header, so the token is sent again on each call.
            httpRequest.Headers["Authorization"] = GenerateAuthenticationHeader();

            fireLog(Support.LogLevel.Debug, "GET: " + uriBuilder.ToString());

            try
            {
                using (WebResponse webResponse = httpRequest.GetResponse())
                {
                    fireLog(Support.LogLevel.Trace, "Response Uri: " + webResponse.ResponseUri);
                    fireLog(Support.LogLevel.Trace, "Create XmlReader from response stream");
                    // Response and reader are both disposed once the document is loaded.
                    using (var xmlReader = System.Xml.XmlReader.Create(webResponse.GetResponseStream()))
                    {
                        fireLog(Support.LogLevel.Trace, "Load XDocument");
                        return XDocument.Load(xmlReader);
                    }
                }

            }
            catch (System.Net.WebException exc)
            {
                if (exc.Response != null)
                {
                    exc.Response.Close();
                }
                // Any web error, whatever its status, is rethrown as
                // DatasourceNotAuthorizedException with only its message. The response is closed
                // first.
                throw new DatasourceNotAuthorizedException(exc.Message);
            }
        }

        /// <summary>
        /// HTTP Basic credentials: the token as user name with "X" as password, ASCII-encoded and
        /// then Base64-encoded.
        /// </summary>
        private string GenerateAuthenticationHeader()
        {
            byte[] plainTextBytes = Encoding.ASCII.GetBytes(_token + ":X");

            string authToken = Convert.ToBase64String(plainTextBytes);
            return "Basic " + authToken;
        }
    }
}
