/*
 * Downloads Simplicate CRM records in pages of 100 and hands them out in portions of whatever size
 * the caller asks for. A fixed endpoint list maps names to API paths. InitializeSimplicate chooses
 * one path and resets the buffer, the offset and both end flags, and must run before
 * ReadNextDataFromSimplicate. Every HTTP call goes through ApiGetRequest, which builds the URL and
 * authentication headers with apiRequest, logs the raw body and parses it as a JSON object.
 * TestConnection uses the same path against a fixed profile URL.
 */
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace BravaLor.Datasources.Simplicate.RUS2015
{
    public abstract class SimplicateDatasourceBase : BravaLor.Datasources.RUS2015.DatasourceBase
    {
        private SimplicateSettingsBase _settings;
        private string _endpointApiRequest;
        private List<SimplicateEndpoint> _endpoints;
        /// <summary>
        /// Records downloaded but not yet returned. The front of the list is always the oldest
        /// record.
        /// </summary>
        private List<JToken> _unprocessedData;
        /// <summary>
        /// Number of records downloaded so far, which doubles as the offset of the next page.
        /// </summary>
        private int _offset = 0;
        private bool _finishedDownloading = false;
        /// <summary>
        /// Set only when the buffer is drained after downloading has finished.
        /// </summary>
        private bool _finishedReadingEndpoint;

        /// <summary>
        /// Page size sent as limit. It also marks the end: a page with fewer than 100 records stops
        /// downloading.
        /// </summary>
        private const int constApiLimit = 100;

        /// <summary>
        /// Endpoints are fixed at construction, and the list order decides the reading order in
        /// SimplicateSimpleDatasource.
        /// </summary>
        public SimplicateDatasourceBase()
        {
            // Inintialize Endpoints
            _endpoints = new List<SimplicateEndpoint>();
            _endpoints.Add(new SimplicateEndpoint()
            {
                Name = "Organization",
                ApiRequest = "/api/v2/crm/organization.json"
            });
            _endpoints.Add(new SimplicateEndpoint()
            {
                Name = "Person",
                ApiRequest = "/api/v2/crm/person.json"
            });
        }

        public IEnumerable<SimplicateEndpoint> Endpoints
        {
            get { return _endpoints; }
        }

        protected bool FinishedReadingEndpoint
        {
            get
            {
                return _finishedReadingEndpoint;
            }
        }

        protected void InitializeSimplicate(SimplicateSettingsBase Settings, string EndpointApiRequest)
        {
            // Without this call _unprocessedData is null and ReadNextDataFromSimplicate throws a
            // NullReferenceException.
            _unprocessedData = new List<JToken>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _settings = Settings;
            _endpointApiRequest = EndpointApiRequest;
            _offset = 0;
        }

        /// <summary>
        /// Keeps fetching pages until the buffer holds at least Portion records or the end is
        /// reached. Example: Portion 250 gives three pages of 100, hands out 250 and keeps 50 with
        /// _offset at 300. An endpoint holding exactly 200 records needs a third request that
        /// returns 0 to mark the end.
        /// </summary>
        protected IEnumerable<JToken> ReadNextDataFromSimplicate(int Portion)
        {
            // Download 
            while (_unprocessedData.Count < Portion & !_finishedDownloading)
            {
                // get json from api
                var json = ApiGetRequest(_settings.Url, _endpointApiRequest, _settings.ApiKey, _settings.ApiSecret, _offset, constApiLimit);
                // A response without "data" ends downloading, as a short page does.
                var data = json["data"];

                // check if json is valid
                if (data != null)
                {
                    // check if all data is downloaded
                    if (data.Count() < constApiLimit)
                    {
                        // set done is true
                        _finishedDownloading = true;
                    }

                    // Advances by the actual page size, so the next request starts right after the
                    // last record received.
                    _offset += data.Count();

                    // Reports the cumulative download count after each page, with null passed as
                    // the total.
                    fireDatasourceEndpointProgressInfo(_offset, null);

                    // add downloaded data to unprocessed data
                    _unprocessedData.AddRange(data);
                }
                else
                    _finishedDownloading = true;
            }

            // Check hoeveel data we terug kunnen geven, maximaal Portion
            var max = _unprocessedData.Count;
            int count = Portion;
            // When the buffer fits into Portion, everything is returned. The endpoint counts as
            // finished only if no more pages remain.
            if (max <= Portion)
            {
                count = max;

                // If all downloaded data is returned and downloading is finished
                if (_finishedDownloading)
                    _finishedReadingEndpoint = true;
            }

            // Return neccesary data
            var toReturn = _unprocessedData.GetRange(0, count);
            // Removes the returned records, so the next call continues with the first record not
            // yet handed out.
            _unprocessedData.RemoveRange(0, count);

            return toReturn;

        }

        /// <summary>
        /// The parsed profile response is discarded, so this only proves the URL and credentials
        /// are accepted.
        /// </summary>
        protected void TestConnection(string BaseUrl, string ApiKey, string ApiSecret)
        {
            fireProgressInfo("Connect to Simplicate API");
            ApiGetRequest(BaseUrl, "/api/v2/crm/myorganizationprofile.json", ApiKey, ApiSecret);
        }

        /// <summary>
        /// With the default offset of -1, no paging parameters are added. The full response body is
        /// written to the Debug log before JObject.Parse, which throws when the body is not a JSON
        /// object.
        /// </summary>
        private JObject ApiGetRequest(string BaseUrl, string ApiRequest, string ApiKey, string ApiSecret, int offset = -1, int limit = constApiLimit)
        {

            // Create request
            var request = apiRequest(BaseUrl, ApiRequest, ApiKey, ApiSecret, offset, limit);
            request.Method = "GET";
            var response = (HttpWebResponse)request.GetResponse();
            // read and return response
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                var text = streamReader.ReadToEnd();
                fireLog(DatasourceLogLevel.Debug, string.Format("Response from json API: {0}", text));
                // return deserialized json 
                return JObject.Parse(text);
            }
        }

        /// <summary>
        /// Path replaces any path in BaseUrl, while a query already on BaseUrl is kept. Offset 0 is
        /// left out, so the first page sends only limit=100, and offset 200 appends
        /// offset=200&amp;limit=100.
        /// </summary>
        private HttpWebRequest apiRequest(string BaseUrl, string ApiRequest, string ApiKey, string ApiSecret, int offset = -1, int limit = constApiLimit)
        {
            var builder = new UriBuilder(BaseUrl);
            builder.Path = ApiRequest;

            // toon de resultaten na 'offset' (slaat de resultaten ervoor over)
            if (offset > -1)
            {

                var query = HttpUtility.ParseQueryString(builder.Query);
                if (offset > 0)
                    query["offset"] = offset.ToString();
                query["limit"] = limit.ToString(); // toon maximaal dit aantal resultaten (max. 100)
                builder.Query = query.ToString();
            }
            var request = (HttpWebRequest)WebRequest.Create(builder.Uri);

            // Credentials travel as headers on every request, not in the URL.
            request.Headers["Authentication-Key"] =  ApiKey;
            request.Headers["Authentication-Secret"] =  ApiSecret;
            request.ContentType = "application/json ";
            
            return request;
        }

    }
}
