/*
 * Reads one Teamleader list page by page with form POSTs and turns each item into phone records
 * through the subclass's getRecords. Records without a phone number are dropped and the rest are
 * buffered. Each call hands back at most the requested portion and keeps the remainder for the
 * next call. Paging stops at the first empty page, and HasNext turns false once that page has been
 * seen and the buffer is empty. Only an HTTP 401 becomes DatasourceNotAuthorizedException; other
 * failures become DatasourceEndpointException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;

using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Support;

using Newtonsoft.Json.Linq;

namespace BravaLor.Datasources.Teamleader
{
    /// <summary>
    /// Pages through one list of Teamleader's API v1 (POST with api_group, api_secret, amount, pageno)
    /// and hands out records in portions, buffering extra records between calls. An empty page ends paging.
    /// </summary>
    public abstract class TeamleaderEndpoint : DatasourceEndpoint
    {
        private const string ApiUri = "https://app.teamleader.eu/api/";
        private const int RecordsPerRequest = 100;

        private readonly TeamleaderSettings _settings;
        private readonly string _apiPage;
        /// <summary>
        /// Zero-based number of the next page to request, so the first list request uses pageno 0.
        /// </summary>
        private int _pageNo;
        /// <summary>
        /// Set once the server returns an empty page; after that no further page is requested.
        /// </summary>
        private bool _isFinished;
        private bool _hasNext = true;
        /// <summary>
        /// Records already fetched but not yet handed out, carried between calls when a page yields
        /// more than the portion.
        /// </summary>
        private List<NumberReplicationDataRecord> _unprocessedRecords = new List<NumberReplicationDataRecord>();

        protected TeamleaderEndpoint(TeamleaderSettings Settings, string ApiPage)
        {
            _settings = Settings;
            _apiPage = ApiPage;
        }

        /// <summary>
        /// The connection counts as working if one record can be requested.
        /// </summary>
        public void Test()
        {
            try
            {
                // One record from page 0 is enough to show that the group and secret are accepted.
                requestPage(1, 0);
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatasourceEndpointException("Exception in Test(): " + ex.Message);
            }
        }

        public override IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion)
        {
            try
            {
                // Fetches whole pages until the buffer covers the portion or the list ends, so one
                // call may make several requests.
                while (_unprocessedRecords.Count < Portion && !_isFinished)
                {
                    JArray page = requestPage(RecordsPerRequest, _pageNo++);
                    fireLog(LogLevel.Debug, "Fetched: " + page.Count);
                    _isFinished = page.Count == 0;
                    foreach (JObject item in page)
                    {
                        // A contact gives two records, so one page of 100 contacts can add up to
                        // 200 records.
                        _unprocessedRecords.AddRange(getRecords(item).Where(r => !string.IsNullOrEmpty(r.PhoneNumber)));
                    }
                }

                // Example: with 240 buffered records and Portion 150, the first 150 are returned
                // and 90 are kept for the next call.
                int countToProcess = Math.Min(Portion, _unprocessedRecords.Count);
                List<NumberReplicationDataRecord> result = _unprocessedRecords.GetRange(0, countToProcess);
                _unprocessedRecords.RemoveRange(0, countToProcess);
                // HasNext stays true after the server list ends until the buffer is emptied, so
                // buffered records are still handed out.
                if (_unprocessedRecords.Count == 0 && _isFinished)
                {
                    _hasNext = false;
                }
                return result;
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatasourceEndpointException("Exception in GetNextNumberReplicationData(): " + ex.Message);
            }
        }

        public override IEnumerable<string> GetNextJsonReplicationData(int Portion)
        {
            throw new NotImplementedException();
        }

        public override bool HasNext
        {
            get { return _hasNext; }
        }

        /// <summary>
        /// One record per phone field of one list item; records without a number are dropped.
        /// </summary>
        protected abstract IEnumerable<NumberReplicationDataRecord> getRecords(JObject item);

        private JArray requestPage(int amount, int pageNo)
        {
            fireLog(LogLevel.Debug, "POST: " + ApiUri + _apiPage + ", amount=" + amount + ", pageno=" + pageNo);
            using (WebClient client = new WebClient())
            {
                NameValueCollection form = new NameValueCollection
                {
                    { "api_group", _settings.ApiGroup },
                    { "api_secret", _settings.ApiSecret },
                    { "amount", amount.ToString() },
                    { "pageno", pageNo.ToString() }
                };
                try
                {
                    // UploadValues sends the form url-encoded; the body is decoded as UTF-8 and
                    // must be a JSON array, or JArray.Parse throws.
                    return JArray.Parse(Encoding.UTF8.GetString(client.UploadValues(ApiUri + _apiPage, "POST", form)));
                }
                catch (WebException exc) when ((exc.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new DatasourceNotAuthorizedException(exc.Message);
                }
            }
        }
    }

    public class TeamleaderContactEndpoint : TeamleaderEndpoint
    {
        public TeamleaderContactEndpoint(TeamleaderSettings Settings) : base(Settings, "getContacts.php") { }

        protected override IEnumerable<NumberReplicationDataRecord> getRecords(JObject item)
        {
            // Display name is "surname, forename", as for Highrise people.
            string displayName = (string)item["surname"];
            // With no forename the name is the surname alone: Smith and Ann give Smith, Ann, while
            // Smith alone stays Smith.
            if (!string.IsNullOrEmpty((string)item["forename"]))
            {
                displayName = displayName + ", " + (string)item["forename"];
            }
            // Each contact yields two records, one per phone field, and PhoneLabel holds the field
            // name.
            foreach (string field in new[] { "telephone", "gsm" })
            {
                yield return new NumberReplicationDataRecord
                {
                    Identifier = (string)item["id"],
                    DisplayName = displayName,
                    Type = "Contact",
                    PhoneLabel = field,
                    PhoneNumber = (string)item[field]
                };
            }
        }
    }

    public class TeamleaderCompanyEndpoint : TeamleaderEndpoint
    {
        public TeamleaderCompanyEndpoint(TeamleaderSettings Settings) : base(Settings, "getCompanies.php") { }

        protected override IEnumerable<NumberReplicationDataRecord> getRecords(JObject item)
        {
            // A company yields one record, taken from its telephone field only.
            yield return new NumberReplicationDataRecord
            {
                Identifier = (string)item["id"],
                DisplayName = (string)item["name"],
                Type = "Company",
                PhoneLabel = "telephone",
                PhoneNumber = (string)item["telephone"]
            };
        }
    }
}
