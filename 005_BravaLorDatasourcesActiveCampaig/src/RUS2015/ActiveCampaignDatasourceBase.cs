/*
 * Pages through one ActiveCampaign API action over HTTPS, twenty records per request, and hands
 * the records out in portions sized by the caller. Initialize must run before ReadNextData to set
 * the settings and endpoint and to reset the buffer, page counter and progress. ReadNextData
 * fetches pages through ApiGetRequest, which builds the URL with apiRequest and parses the JSON
 * reply, until the buffer covers the requested portion or downloading stops. Records not handed
 * out stay buffered for the next call. FinishedReadingEndpoint turns true only after downloading
 * has stopped and the buffer has been drained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Web;
using System.IO;
using System.Collections.Specialized;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.ActiveCampaign.RUS2015.API;
using System.Threading;

namespace BravaLor.Datasources.ActiveCampaign.RUS2015
{
    public abstract class ActiveCampaignDatasourceBase : DatasourceBase
    {
        /// <summary>
        /// Records per page; a page with fewer records than this marks the end of the data.
        /// </summary>
        private const int constApiPageLimit = 20;
        /// <summary>
        /// Path set on the account host, so any path given in ApiUrl is replaced.
        /// </summary>
        private const string constApiEndpoint = "/admin/api.php";

        private ActiveCampaignSettingsBase _settings;
        private ActiveCampaignEndpoint _endpoint;
        private List<ActiveCampaignEndpoint> _endpoints;
        /// <summary>
        /// Records that have been downloaded but not yet returned; they are kept across
        /// ReadNextData calls.
        /// </summary>
        private List<JToken> _unprocessedData;
        /// <summary>
        /// Set when no more pages will be requested, either after a short page or after a failed or
        /// unexpected reply.
        /// </summary>
        private bool _finishedDownloading;
        /// <summary>
        /// Set only once downloading has stopped and a read has emptied the buffer.
        /// </summary>
        private bool _finishedReadingEndpoint;
        /// <summary>
        /// 1-based page number sent as the page query parameter; it advances only after a full
        /// page.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Running count of records received for the current endpoint, reported after each
        /// successful page.
        /// </summary>
        private int _progress = 0;

        public ActiveCampaignDatasourceBase()
        {
            // The constructor registers only the contacts endpoint, and contact_list is the
            // api_action requested for it.
            _endpoints = new List<ActiveCampaignEndpoint>();
            _endpoints.Add(new ActiveCampaignEndpoint { Name = "Contacts", ApiAction = "contact_list" });
        }

        public IEnumerable<ActiveCampaignEndpoint> Endpoints
        {
            get { return _endpoints; }
        }

        protected bool FinishedReadingEndpoint { get { return _finishedReadingEndpoint; } }

        /// <summary>
        /// Resets all per-endpoint state, so calling it again switches to another endpoint and
        /// drops any buffered records.
        /// </summary>
        protected void Initialize(ActiveCampaignSettingsBase Settings, ActiveCampaignEndpoint Endpoint)
        {
            _unprocessedData = new List<JToken>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _settings = Settings;
            _endpoint = Endpoint;
            _page = 1;
            _progress = 0;
        }

        /// <summary>
        /// Trace with Portion 50: pages of 20, 20 and 7 records fill the buffer to 47. The short
        /// third page stops downloading, and since 47 is not more than 50, all 47 are returned and
        /// the endpoint is marked finished. With Portion 30, two full pages give 40; 30 are
        /// returned, 10 stay buffered, and page is left at 3.
        /// </summary>
        protected IEnumerable<JToken> ReadNextData(int Portion)
        {
            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                List<JToken> currentPage = new List<JToken>();

                // throttling, 5 requests per second is the API limit, otherwise one gets blocked
                Thread.Sleep(200);

                JToken response = ApiGetRequest(_settings.ApiUrl, _endpoint.ApiAction, _settings.ApiKey, _page, constApiPageLimit);

                if (response != null)
                {
                    switch (response.Type)
                    {
                        case JTokenType.Object:
                            {
                                API.ApiResponse apiResponse = response.ToObject<API.ApiResponse>();

                                if (apiResponse.result_code == 1)
                                {
                                    for (int i = 0; i < constApiPageLimit; i++)
                                    {
                                        // Records sit in the reply object under the keys "0", "1"
                                        // and so on, next to the status fields; the first missing
                                        // key ends the page.
                                        JToken record = response[i.ToString()];
                                        if (record != null)
                                        {
                                            currentPage.Add(record);
                                            _progress++;
                                        }
                                        else
                                            break;
                                    }

                                    fireDatasourceEndpointProgressInfo(_progress);
                                }
                                else 
                                { 
                                    fireLog(DatasourceLogLevel.Warning, string.Format("API responds with message \"{0}\"", apiResponse.result_message));
                                    // stop reading the endpoint as the responses are incorrect
                                    _finishedDownloading = true;
                                }
                                break;
                            }
                        default:
                            {
                                fireLog(DatasourceLogLevel.Warning, "Unexpected results from API");
                                // stop reading the endpoint as the responses are incorrect
                                _finishedDownloading = true;
                                break;
                            }
                    }
                }
                else
                {
                    fireLog(DatasourceLogLevel.Warning, "No result from API");
                    // no further responses to process, therefore this reader reads no farther
                    _finishedDownloading = true;
                    // Leaves the loop at once, so the page-length check and AddRange below are
                    // skipped for this pass.
                    break;
                }

                // check if this page is not full, i.e. the end of the data,
                if (currentPage.Count() < constApiPageLimit)
                {
                    _finishedDownloading = true;
                }
                else
                    _page++;

                _unprocessedData.AddRange(currentPage);
            }

            int count = _unprocessedData.Count;
            int take = Portion;

            // When the buffer holds no more than Portion, everything is taken. Reading counts as
            // finished only if downloading has also stopped; otherwise the next call fetches more
            // pages.
            if (!(count > Portion))
            {
                take = count;

                if (_finishedDownloading)
                    _finishedReadingEndpoint = true;

            }

            // An empty buffer gives a take of 0 and an empty result rather than an error.
            List<JToken> result = _unprocessedData.GetRange(0, take);
            _unprocessedData.RemoveRange(0, take);

            return result;
        }

        /// <summary>
        /// Returns the parsed JSON reply. Any failure, including a JSON parse error, leaves as an
        /// InvalidOperationException, which carries the server's error body when one was sent.
        /// </summary>
        private JToken ApiGetRequest(string DomainUrl,
                                     string ApiAction,
                                     string ApiKey,
                                     int Page,
                                     int PageSize)
        {
            try
            {
                // sends request
                HttpWebRequest request = apiRequest(DomainUrl, ApiAction, ApiKey, Page, PageSize);
                request.Method = "GET";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // reads response
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string json = reader.ReadToEnd();
                    // Logs the full reply text at Benchmark level, so every page's content appears
                    // in the log.
                    fireLog(DatasourceLogLevel.Benchmark, string.Format("Response from json API: {0}",
                                                                    json));
                    // creates JSON-object from which request data can be read
                    return JToken.Parse(json);
                }
            }
            catch (WebException wex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("API request failed with message: {0}",
                                                                wex.Message));

                // Only a WebException that received a server reply has a Response; for other
                // failures this is null and the plain message is used.
                HttpWebResponse errorResponse = (HttpWebResponse)wex.Response;
                if (errorResponse != null)
                {
                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string json = reader.ReadToEnd();
                        fireLog(DatasourceLogLevel.Warning, string.Format("Response from json API: {0}",
                                                                        json));

                        // Exceptions thrown inside this catch block are not caught by the catch
                        // (Exception) below, so they reach the caller unchanged.
                        throw new InvalidOperationException(string.Format("API request failed with response: {0}",
                                                                        json));
                    }
                }

                throw new InvalidOperationException(string.Format("API request failed with message: {0}",
                                                                    wex.Message));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("API Request failed with exception: {0}",
                                                                    ex.Message));
            }
        }
        
        /// <summary>
        /// Builds the request URL from the host in DomainUrl, forcing the scheme to https, the port
        /// to 443 and the path to the API endpoint. Any query already on DomainUrl is kept, and the
        /// API parameters are added to it.
        /// </summary>
        private HttpWebRequest apiRequest(string DomainUrl,
                                          string ApiAction,
                                          string ApiKey,
                                          int Page,
                                          int PageSize)
        {
            UriBuilder url = new UriBuilder(DomainUrl);
            url.Scheme = "https";
            url.Port = 443;
            url.Path = constApiEndpoint;

            // The collection returned by ParseQueryString writes an encoded query string from
            // ToString, so the key and other values are URL-encoded when assigned back to
            // url.Query.
            NameValueCollection queryParrameters = HttpUtility.ParseQueryString(url.Query);
            queryParrameters["api_action"] = ApiAction;
            queryParrameters["api_key"] = ApiKey;
            queryParrameters["api_output"] = "json";
            queryParrameters["ids"] = "ALL";
            queryParrameters["full"] = "1";
            queryParrameters["page"] = Page.ToString();
            url.Query = queryParrameters.ToString();

            // sends request
            return (HttpWebRequest)WebRequest.Create(url.Uri);
        }        
    }
}
