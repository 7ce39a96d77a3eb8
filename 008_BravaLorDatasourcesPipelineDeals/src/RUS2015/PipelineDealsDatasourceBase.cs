/*
 * Downloads raw entries page by page from the PipelineDeals JSON API, one endpoint at a time, and
 * hands them out in portions of any requested size. InitializePipelineDeals resets the paging
 * state and selects the settings and endpoint. ReadNextDataFromPipelineDeals then fetches
 * 200-entry pages until its buffer holds the requested portion or a short page marks the end, and
 * returns up to that portion. FinishedReadingEndpoint turns true only once downloading has stopped
 * and the buffer has been emptied. Derived classes implement the abstract datasource steps and
 * must call InitializePipelineDeals before each endpoint is read.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace BravaLor.Datasources.PipelineDeals.RUS2015
{
    public abstract class PipelineDealsDatasourceBase : DatasourceBase
    {
        /// <summary>
        /// Sent as per_page; any page that returns fewer entries than this is taken as the last
        /// page.
        /// </summary>
        private const int constApiLimit = 200;

        private PipelineDealsSettingsBase _settings;
        private PipelineDealsEndpoint _endpoint;
        /// <summary>
        /// Entries downloaded but not yet returned; a page holds up to 200 entries whatever the
        /// portion is, so this can hold several portions.
        /// </summary>
        private List<JToken> _unprocessedData;
        private int _pageOffset;
        private int _progress;
        /// <summary>
        /// Set when a short page arrives, while _finishedReadingEndpoint waits until the buffer is
        /// also drained.
        /// </summary>
        private bool _finishedDownloading;
        private bool _finishedReadingEndpoint;

        public PipelineDealsDatasourceBase()
        {
            // The list order is the reading order, so Companies is read before People, and GetInfo
            // reports the names in this order.
            _endpoints = new List<PipelineDealsEndpoint>();
            _endpoints.Add(new PipelineDealsEndpoint() { Name = "Companies", ApiRequest = "api/v3/companies.json" });
            _endpoints.Add(new PipelineDealsEndpoint() { Name = "People", ApiRequest = "api/v3/people.json" });
        }


        #region Overrides
        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings);
        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract override int DatasourceGetTotalRecords();
        protected abstract override void DatasourcePrepareForRead();
        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract override void DatasourceFinalize();
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return Endpoints.Select(e => e.Name).ToArray();
        }
        #endregion

        #region Protected

        private List<PipelineDealsEndpoint> _endpoints;
        protected IEnumerable<PipelineDealsEndpoint> Endpoints
        {
            get
            {
                return _endpoints;
            }
        }

        protected bool FinishedReadingEndpoint
        {
            get
            {
                return _finishedReadingEndpoint;
            }
        }

        /// <summary>
        /// Called once per endpoint, so paging restarts at page 1 with an empty buffer; reading
        /// before the first call would meet a null buffer.
        /// </summary>
        protected void InitializePipelineDeals(PipelineDealsSettingsBase Settings, PipelineDealsEndpoint Endpoint)
        {
            _unprocessedData = new List<JToken>();

            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _pageOffset = 1;
            _progress = 0;

            _settings = Settings;
            _endpoint = Endpoint;
        }

        /// <summary>
        /// Example with Portion 50: the first call downloads a full page of 200 entries, returns 50
        /// and keeps 150, so the next three calls make no request. If page 1 had only 30 entries,
        /// downloading stops, all 30 are returned and the endpoint is marked finished.
        /// </summary>
        protected IEnumerable<JToken> ReadNextDataFromPipelineDeals(int Portion)
        {
            // Stays -1 when the response has no readable total, and is passed as -1 to the
            // progress report.
            int totalResults = -1;

            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                // Each loop pass builds a new URI carrying the page, per_page and api_key query
                // parameters.
                UriBuilder applicationUri = new UriBuilder("https://api.pipelinedeals.com");
                applicationUri.Scheme = "https";
                applicationUri.Port = 443;
                applicationUri.Path = _endpoint.ApiRequest;
                var query = HttpUtility.ParseQueryString(applicationUri.Query);
                query["page"] = _pageOffset.ToString();
                query["per_page"] = constApiLimit.ToString();
                query["api_key"] = _settings.ApiKey;
                applicationUri.Query = query.ToString();

                // A copy of the query with the key masked, so the debug log line does not contain
                // the api key.
                var logQuery = HttpUtility.ParseQueryString(applicationUri.Query);
                logQuery["api_key"] = "***";

                List<JToken> data = new List<JToken>();

                fireLog(DatasourceLogLevel.Debug, string.Format("Request json data from Uri: {0}", applicationUri.Uri.GetLeftPart(UriPartial.Path) + "?" + logQuery));
                HttpWebRequest request = WebRequest.Create(applicationUri.Uri) as HttpWebRequest;
                request.Accept = "application/json";
                try
                {
                    var webResponse = request.GetResponse();
                    fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + webResponse.ResponseUri.GetLeftPart(UriPartial.Path));

                    using (var sr = new StreamReader(webResponse.GetResponseStream()))
                    {
                        var responseContent = sr.ReadToEnd();

                        fireLog(DatasourceLogLevel.Verbose, string.Format("Response from json API: {0}", responseContent));

                        var response = JObject.Parse(responseContent);
                        if (response != null)
                        {
                            var entries = response["entries"];
                            try
                            {
                                // A missing pagination object, a missing total or a non-integer
                                // value all fall into the catch.
                                totalResults = int.Parse(response["pagination"]["total"].ToString());
                            }
                            catch
                            {
                                totalResults = -1;
                            }
                            // An array adds each element as its own entry, and a single object
                            // counts as one entry.
                            switch (entries?.Type)
                            {
                                case JTokenType.Array:
                                    data.AddRange(entries);
                                    break;

                                case JTokenType.Object:
                                    data.Add(entries);
                                    break;

                                // Any other entries type, or none, adds nothing, so the page counts
                                // as short and downloading stops.
                                default:
                                    fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                                    break;
                            }
                        }
                        else
                        {
                            fireLog(DatasourceLogLevel.Normal, string.Format("No data for {0} from Zoho API", _endpoint.Name));
                        }
                    }
                }
                catch (WebException ex)
                {
                    fireLog(DatasourceLogLevel.Error, string.Format("WebException: {0}", ex.Message));
                    // If the server sent a response, its status code is logged and the response
                    // closed before the exception leaves.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        fireLog(DatasourceLogLevel.Error, "HTTP Status Code: " + (int)response.StatusCode);
                        response.Close();
                    }
                    switch (ex.Status)
                    {
                        // Every HTTP error status is reported as AuthorizationFailedException;
                        // other failures such as timeouts are rethrown unchanged.
                        case WebExceptionStatus.ProtocolError:
                            throw new AuthorizationFailedException(ex.Message);
                        default:
                            throw;
                    }
                }

                // An empty page also counts as short. When the total is an exact multiple of 200,
                // downloading ends only after one more request comes back with no entries.
                if (data.Count() < constApiLimit)
                {
                    _finishedDownloading = true;
                }

                // The page number advances even on the last page, because the loop stops on
                // _finishedDownloading and not on the page number.
                _pageOffset++;
                _progress += data.Count();

                fireProgressInfo("Downloaded from PipelineDeals API", _progress, totalResults);
                _unprocessedData.AddRange(data);
            }

            int count = _unprocessedData.Count;
            int take = Portion;
            // Example with Portion 200 after one full page: count is 200, so all 200 are returned,
            // but the endpoint is not finished because downloading goes on at the next call.
            if (count <= Portion)
            {
                take = count;
                if (_finishedDownloading == true)
                {
                    _finishedReadingEndpoint = true;
                }
            }
            // When count exceeds Portion, take stays Portion and the rest of the buffer waits for
            // the next call.
            var result = _unprocessedData.GetRange(0, take);
            _unprocessedData.RemoveRange(0, take);

            return result;
        }
        #endregion
    }
}
