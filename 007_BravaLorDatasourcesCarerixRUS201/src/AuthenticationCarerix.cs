/*
 * Builds the Basic credential for the Carerix API and fetches one page of list records at a time.
 * GetApiDataBuilder assembles the list URL from the resource name, the fields to show and the
 * paging values, then passes it to GetApiDataRequest. GetApiDataRequest sends the request with the
 * Basic header and asks for XML. It converts the reply to JSON and returns the resource's records
 * as an array. Web errors are logged with their HTTP status and then rethrown to the caller.
 */
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class AuthenticationCarerix : LogBase
    {
        /// <summary>
        /// api endpoint of carerix
        /// </summary>
        private const string apiEndpoint = "https://api.carerix.com/";

        /// <summary>
        /// Joins systemName and accessToken with a colon and Base64-encodes the UTF-8 bytes, which
        /// is the Basic credential form; GetApiDataRequest adds the "Basic " prefix. For example,
        /// "demo" and "t1" encode "demo:t1".
        /// </summary>
        public string GetAuthenticationHeader(string systemName, string accessToken)
        {
            var authorizationHeaderBytes = Encoding.UTF8.GetBytes(systemName + ":" + accessToken);
            return Convert.ToBase64String(authorizationHeaderBytes);
        }

        public JToken GetApiDataBuilder(string endpointApiRequest, int startIndex, int maxResults, string authenticationHeader)
        {
            if (string.IsNullOrEmpty(endpointApiRequest)) { throw new System.ArgumentException("Invalid Resource"); }

            // The query part is parsed back into a collection and rebuilt below, so the trailing
            // "?" only marks where the paging and show parameters go.
            var builder = new UriBuilder(apiEndpoint + endpointApiRequest + "/list?");
            builder.Scheme = "https";
            builder.Port = 443;
            var query = HttpUtility.ParseQueryString(builder.Query);

            // Company records carry a single "name" field, while other resources are asked for
            // first and last name; FillSpecificPhoneRecord builds DisplayName from whichever of
            // these is present.
            if (endpointApiRequest == "CRCompany")
            {
                query.Add("show", "name");
            }
            else
            {
                query.Add("show", "firstName");
                query.Add("show", "lastName");
            }
            // Each Add with the same key keeps an extra value, so the query carries one show= pair
            // per field.
            query.Add("show", "phoneNumber");
            query.Add("show", "phoneNumberBusiness");
            query.Add("show", "mobileNumber");
            query.Add("show", "mobileNumberBusiness");

            // The first page (startIndex 0) sends no start value, while count is always sent; with
            // a page size of 100, the second call asks for start=100&count=100.
            if (startIndex > 0) { query["start"] = startIndex.ToString(); }
            query["count"] = maxResults.ToString();
            builder.Query = query.ToString();
            return GetApiDataRequest(builder.Uri, authenticationHeader, endpointApiRequest);
        }

        private JToken GetApiDataRequest(Uri Uri, string authenticationHeader, string endpointApiRequest)
        {
            if (Uri == null) { throw new ArgumentNullException("Uri"); }

            fireLog(DatasourceLogLevel.Debug, $"Get: {Uri}");

            var httpWebRequest = WebRequest.Create(Uri) as HttpWebRequest;
            httpWebRequest.Headers.Add("Authorization", "Basic " + authenticationHeader);
            // The body is parsed as XML and converted with SerializeXmlNode, so XML attributes
            // become "@"-prefixed keys; FillSpecificPhoneRecord reads the id as "@id".
            httpWebRequest.Accept = "application/xml";

            try
            {
                var response = httpWebRequest.GetResponse();
                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + response.ResponseUri);
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.LoadXml(sr.ReadToEnd());

                    var json = JsonConvert.SerializeXmlNode(doc);
                    System.Diagnostics.Debug.WriteLine("apiData Json");
                    System.Diagnostics.Debug.WriteLine(json);

                    fireLog(DatasourceLogLevel.Verbose, $"Response from json API: {json}");
                    var jsonToken = JToken.Parse(json);
                    // A page holding a single element converts to an object and an empty page
                    // (<array/>) to null: both are handed on as an array, as the caller reads them.
                    // A missing "array" node still makes this indexer throw.
                    if (jsonToken["array"].Type == JTokenType.Null) { return new JArray(); }
                    // Records sit under array/<resource>, for example array.CRCompany. If that
                    // element is missing, null is returned, and GetDataPortion treats null as the
                    // end of the download.
                    var items = jsonToken["array"][endpointApiRequest];
                    return items == null || items.Type == JTokenType.Array ? items : new JArray(items);
                }
            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Error, $"WebException: {ex.Message}");
                var response = ex.Response as HttpWebResponse;
                // The error response is closed before the exception is rethrown, so its connection
                // is not left open.
                if (response != null) { fireLog(DatasourceLogLevel.Error, "HTTP Status Code: " + (int)response.StatusCode); response.Close(); }
                throw ex;
            }
        }
    }
}
