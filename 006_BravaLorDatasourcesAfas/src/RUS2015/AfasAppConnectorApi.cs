using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Linq;

namespace BravaLor.Datasources.Afas.RUS2015
{
    /// <summary>
    /// Settings object for initializing the AppConnector API
    /// </summary>
    public class AfasAppConnectorApiSettings
    {
        /// <summary>
        /// createApiWebRequest forces https on port 443 and appends each request path straight onto
        /// this value's path, so it should end with a slash.
        /// </summary>
        public string ProfitServicesUrl { get; set; }
        /// <summary>
        /// Sent on every request as the Base64 of its ASCII bytes; the constructor rejects null or
        /// empty.
        /// </summary>
        public string TokenXml { get; set; }
    }

    /// <summary>
    /// Endpoint object for the API. An endpoint represents a AFAS AppConnector connector id.
    /// </summary>
    public class AfasAppConnectorEndpoint
    {
        public string ConnectorId { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Class to Get the contents of an AFAS AppConnector
    /// </summary>
    public class AfasAppConnectorApi : LogBase
    {
        // Limit the number of records per web request
        readonly int constApiPageLimit = 100;

        // Provide api settings during construction
        AfasAppConnectorApiSettings settings;

        // Datacache per call of ReadNextDataFromConnector
        List<JToken> unprocessedData;

        // Protect a single uri resource to ReadNextDataFromEndpoint
        string ConnectorId;

        // continue to Skip into uri
        int skip;
        // keep track of number of records downloaded
        int count;

        // Indicate end of downloaded data
        bool finishedDownloading;
        // indicate end of reading downloaded data
        bool finishedReading;
        
        /// <summary>
        /// Keeps a reference to the given settings object. Throws on null settings, a null Profit
        /// Services URL or an empty token.
        /// </summary>
        public AfasAppConnectorApi(AfasAppConnectorApiSettings Settings)
        {
            // validate parameters
            settings = Settings;
            if (settings == null)
                throw new ArgumentNullException("AfasAppConnectorSettings");
            if (settings.ProfitServicesUrl == null)
                throw new ArgumentNullException("Please provide a valid Profit Services Url");
            if (string.IsNullOrEmpty(settings.TokenXml))
                throw new ArgumentException("Please provide the Token Xml for token authentication.");
        }

        /// <summary>
        /// Indicate if all data has been provided by repeatedly calling ReadNextDataFromConnector
        /// </summary>
        /// <returns>True if all data has been read</returns>
        public bool IsFinishedReading()
        {
            // Becomes true only after downloading has ended and a read has drained the cache.
            // SetConnector resets it.
            return finishedReading;
        }

        /// <summary>
        /// Get the list of possible endpoints (AppConnectors) for the settings and identity
        /// </summary>
        /// <returns>List of possible endpoints (AppConnectors)</returns>
        public List<AfasAppConnectorEndpoint> Endpoints()
        {
            // Any failure, including an entry without id or description, becomes one
            // InvalidOperationException without the inner exception. A missing or non-array
            // getConnectors gives an empty list.
            try
            {
                var ret = new List<AfasAppConnectorEndpoint>();
                var getConnectors = apiGetRequest("metainfo")["getConnectors"];
                if (getConnectors != null && getConnectors.Type == JTokenType.Array)
                {
                    ret.AddRange(getConnectors.Select(c => new AfasAppConnectorEndpoint()
                    {
                        ConnectorId = c["id"].ToString(),
                        Description = c["description"].ToString()
                    }));
                }
                return ret;
            }
            catch
            {
                throw new InvalidOperationException("Failed to detect GetConnector Endpoints");
            }
        }

        /// <summary>
        /// Retrieve the fields (columns/data elements) that are available from the AFAS AppConnector for the given Appconnector Id.
        /// </summary>
        /// <param name="ConnectorId"></param>
        /// <returns></returns>
        public IEnumerable<DatasourceField> CreateDatasourceFields(string ConnectorId)
        {
            var ret = new List<DatasourceField>();
            // A missing or non-array fields token gives an empty list. An entry lacking id or
            // label throws.
            var requestedFields = apiGetRequest(string.Format("metainfo/get/{0}", ConnectorId))["fields"];
            if (requestedFields != null && requestedFields.Type==JTokenType.Array)
                foreach (var field in requestedFields)
                {
                    var fieldType = DatasourceFieldType.Custom;
                    // Only the fixed export column ids are typed as phone numbers; every other
                    // field stays String.
                    if (isPhoneNumberFieldFromStandardExport(field["id"].ToString()))
                        fieldType = DatasourceFieldType.PhoneNumber;
                    var fieldInfo = new DatasourceField()
                    {
                        Identifier = field["id"].ToString(),
                        FieldLabel = field["label"].ToString(),
                        FieldType = fieldType
                    };
                    ret.Add(fieldInfo);
                }
            return ret;
        }

        /// <summary>
        /// Initialize data download for a specific connector id.
        /// </summary>
        /// <param name="ConnectorId"></param>
        public void SetConnector(string ConnectorId)
        {
            // Must run before ReadNextDataFromConnector, which uses the cache created here. It
            // also restarts paging at the first row.
            this.ConnectorId = ConnectorId;
            unprocessedData = new List<JToken>();
            skip = 0;
            count = 0;
            finishedDownloading = false;
            finishedReading = false;
        }

        /// <summary>
        /// Read the next portion of data. Specify how many records to read per operation.
        /// Be carefull not to request too many items at once.
        /// Webresource may also have rate limitations
        /// </summary>
        /// <param name="Portion">Desired number of records to return. Value is used as a pagination request to AFAS AppConnector. Too many rows may be limited.</param>
        /// <returns></returns>
        public IEnumerable<JToken> ReadNextDataFromConnector(int Portion)
        {
            // Prevent page limit overrun
            var take = Portion;
            // Each request asks for at most 100 rows. With Portion 250 the loop fetches 100, 100
            // and 100, returns 250 and keeps 50 cached for the next call.
            if (take > constApiPageLimit) take = constApiPageLimit;

            // download until requested number of records or until all records were downloaded
            while (unprocessedData.Count < Portion && !finishedDownloading)
            {
                // create collection for holding downloaded data elements
                var downloadedData = new List<JToken>();

                // download data elements from ProfitServices (rest) webresource with appconnector connector id appended
                var dataObject = apiGetRequest(string.Format("connectors/{0}", ConnectorId), skip, take);
                if (dataObject != null)
                {
                    var dataArray = dataObject["rows"];
                    if (dataArray != null && dataArray.Type == JTokenType.Array)
                        downloadedData.AddRange(dataArray);
                }

                // Check is all data has downloaded
                if (downloadedData.Count() < take)
                {
                    // A short page, including an empty or null response, ends downloading and skip
                    // is not advanced. If the last page holds exactly take rows, one more request
                    // returns empty.
                    fireLog(DatasourceLogLevel.Info, "Received less data than requested. Finished downloading.");
                    finishedDownloading = true;
                }
                else
                {
                    // count number of records processed
                    skip += take;
                }

                unprocessedData.AddRange(downloadedData);
            }

            // check if client has reached end of download data by requesting too much data
            var count = unprocessedData.Count;
            // Returns Portion records while the cache holds more. Otherwise it returns all cached
            // records, possibly none, and marks reading finished only when downloading is done.
            int countResult = Portion;
            if (count <= Portion)
            {
                countResult = count;
                if (finishedDownloading)
                    finishedReading = true;
            }

            // accept unprocessed data
            var ret = unprocessedData.GetRange(0, countResult);
            // Taking from the front keeps rows in download order across calls.
            unprocessedData.RemoveRange(0, countResult);
            return ret;
        }

        private bool isPhoneNumberFieldFromStandardExport(string id)
        {
            // Column ids of the standard CTI export. The comparison is exact and case-sensitive.
            if (id == "TelWerk" ||
                id == "FaxWerk" ||
                id == "ContactTelWerk" ||
                id == "ContactFaxWerk" ||
                id == "ContactMobWerk" ||
                id == "ContactTelPrive" ||
                id == "ContactMobPrive" ||
                id == "GekOrgPerTelWerk" ||
                id == "GekOrgPerFaxWerk")
                return true;
            return false;
        }

        /// <summary>
        /// Every failure surfaces as InvalidOperationException. The full response body is logged at
        /// Info level, including connector rows.
        /// </summary>
        private JToken apiGetRequest(string ApiRequest, int? Skip = null, int? Take = null)
        {
            try
            {
                // Create request for JSON data
                HttpWebRequest request = createApiWebRequest(settings.ProfitServicesUrl, ApiRequest, settings.TokenXml, Skip, Take);
                request.Method = "GET";

                // Collect response
                var json = string.Empty;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        json = sr.ReadToEnd();
                        sr.Close();
                    }
                    response.Close();
                }

                // Log response
                fireLog(DatasourceLogLevel.Info, string.Format("Response from json API: {0}", json));

                // Return result
                return JToken.Parse(json);
            }
            catch (WebException webex)
            {
                // Log exception
                fireLog(DatasourceLogLevel.Error, string.Format("API request failed with message: {0}", webex.Message));

                // Report error message in response without a failure
                HttpWebResponse httpResponse = (HttpWebResponse)webex.Response;
                // Only an HTTP error status carries a response. Failures without one, such as a
                // timeout, fall through to the message-based exception.
                if (httpResponse != null)
                {
                    // Retrieve response
                    using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var message = sr.ReadToEnd();
                        sr.Close();

                        throw new InvalidOperationException(string.Format("API request failed with response: {0}", message), webex);
                    }
                }

                // Fail API
                throw new InvalidOperationException(string.Format("API request failed with message: {0}", webex.Message));
            }
            catch (Exception ex)
            {
                // Fail
                throw new InvalidOperationException(string.Format("API Request failed with exception: {0}", ex.Message));
            }
        }

        private HttpWebRequest createApiWebRequest(string ProfitServicesUrl, string ApiRequest, string TokenXml, int? Skip = null, int? Take = null)
        {
            // Request base settings
            var uriBuilder = new UriBuilder(ProfitServicesUrl);
            // An http or custom-port URL is still called over https on port 443.
            uriBuilder.Scheme = "https";
            uriBuilder.Port = 443;
            // With base path /profitrestservices/ and request metainfo, the path becomes
            // /profitrestservices/metainfo.
            uriBuilder.Path += ApiRequest;

            // Request params
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            // Paging parameters are added only when given, so metainfo calls send none.
            if (Skip != null)
                query["skip"] = Skip.ToString();
            if (Take != null)
                query["take"] = Take.ToString();
            uriBuilder.Query = query.ToString();

            // Request headers
            var request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            // Header value is "AfasToken " plus the Base64 of the token XML. ASCII encoding turns
            // non-ASCII characters into '?'.
            var credentialXmlBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("{0}", TokenXml));
            var authorization = System.Convert.ToBase64String(credentialXmlBytes);
            request.Headers["Authorization"] = "AfasToken " + authorization;
            request.ContentType = "application/json ";

            return request;
        }

    }
}
