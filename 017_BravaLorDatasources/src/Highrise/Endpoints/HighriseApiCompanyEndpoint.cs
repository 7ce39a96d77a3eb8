/*
 * Pages through the Highrise companies feed and turns it into phone-number records handed out in
 * caller-sized portions. Each GetNextNumberReplicationData call fetches pages of companies.xml,
 * offset with ?n=, until its buffer holds at least the requested count or the feed ends. It
 * flattens every company into one record per phone number and keeps the surplus buffered for the
 * next call. The fields _continueAt, _isFinished and _unprocessedRecords carry the paging position
 * between calls, so one instance reads the feed once from start to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using BravaLor.Datasources.Support;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Highrise.Entities;

namespace BravaLor.Datasources.Highrise.Endpoints
{
    internal class HighriseApiCompanyEndpoint : HighriseApiEndpoint
    {
        /// <summary>
        /// Starts true and turns false only once the feed is exhausted and the buffer is drained;
        /// nothing sets it back to true.
        /// </summary>
        private bool _hasNext = true;
        /// <summary>
        /// Set when a page comes back empty or shorter than RecordsPerRequest; after that, calls
        /// only drain the buffer and make no more requests.
        /// </summary>
        private bool _isFinished;

        /// <summary>
        /// Records fetched but not yet handed out. The count can differ from the number of
        /// companies read, because one company may have several phone numbers or none.
        /// </summary>
        private List<NumberReplicationDataRecord> _unprocessedRecords = new List<NumberReplicationDataRecord>();
        /// <summary>
        /// Offset of the next page, counted in companies rather than records; 0 means the first
        /// page, requested without the n parameter.
        /// </summary>
        private int _continueAt;


        public HighriseApiCompanyEndpoint(string BaseUri, string Token)
            : base(BaseUri, Token)
        {
            // Stores the base address in the inherited field that getReplicationDataFromCompanies
            // uses to build pop-up links.
            _baseUri = BaseUri;
        }
      
        /// <summary>
        /// Returns up to Portion records from the front of the buffer. Example: with Portion 100
        /// and a first full page of 500 companies yielding 730 numbers, the call returns 100 and
        /// keeps 630, so the next six calls make no request.
        /// </summary>
        public override IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion)
        {
            try
            {
                string requestUri = "companies.xml";
                // A Portion of 0 skips fetching and returns an empty list.
                while (_unprocessedRecords.Count < Portion && !_isFinished)
                {
                    fireLog(LogLevel.Info, "Unprocessed records: " + _unprocessedRecords.Count + ", continue at:" + _continueAt);
                    string pageUri = requestUri;
                    if (_continueAt > 0)
                    {
                        // Example: after two full pages _continueAt is 1000, giving
                        // companies.xml?n=1000.
                        pageUri = requestUri + "?n=" + _continueAt;
                    }
                    fireLog(LogLevel.Debug, "Request data from Uri: " + pageUri);
                    // get next portion from highrise
                    XDocument xDoc = requestXmlData(pageUri);
                    // get companies from importdata
                    IEnumerable<Company> companies = getCompaniesFromXml(xDoc);
                    // The query is lazy, so Count parses the company elements here and the
                    // conversion below parses them again.
                    int count=companies.Count();
                    fireLog(LogLevel.Debug, "Fetched: " + count);
                    // An empty page ends paging without adding records, while a short page still
                    // has its records added below.
                    if (count == 0)
                    {
                        // finished
                        _isFinished = true;
                        fireLog(LogLevel.Info, "No results.");
                        break;
                    }
                    else if (count < RecordsPerRequest)
                    {
                        // no more results, finished
                        _isFinished = true;
                        fireLog(LogLevel.Debug, "Expected per request: " + RecordsPerRequest);
                    }
                    else
                    {
                        // more results, continue after last record
                        _continueAt = _continueAt + count;
                        // Advances by the number of companies on the page, e.g. from 500 to 1000.
                        fireLog(LogLevel.Debug, "Next request continues at: " + _continueAt);
                    }

                    // The cast holds because the helper builds and returns a List.
                    List<NumberReplicationDataRecord> replicationData = (List<NumberReplicationDataRecord>)getReplicationDataFromCompanies(companies);
                    int replicationCount = replicationData.Count();
                    fireLog(LogLevel.Info, "Phonenumber records: " + replicationCount);
                    _unprocessedRecords.AddRange(replicationData);
                }

                int unprocessedCount = _unprocessedRecords.Count();
                int countToProcess = Portion;
                if (unprocessedCount < Portion)
                {
                    countToProcess = unprocessedCount;
                }
                fireLog(LogLevel.Info, "Processing..");
                fireLog(LogLevel.Debug, "Unprocessed records: " + _unprocessedRecords.Count + ", process:" + countToProcess);

                // Records leave in feed order from the front. Once the feed has run out, fewer
                // than Portion come back, or none.
                List<NumberReplicationDataRecord> result = _unprocessedRecords.GetRange(0, countToProcess);
                _unprocessedRecords.RemoveRange(0, countToProcess);

                unprocessedCount = _unprocessedRecords.Count();
                fireLog(LogLevel.Debug, "Unprocessed records: " + _unprocessedRecords.Count);

                // HasNext turns false only when the buffer is empty after the last page was read, so
                // a call can return fewer records than asked, including none.
                if (unprocessedCount == 0 && _isFinished)
                {
                    fireLog(LogLevel.Trace, "HasNext() = false");
                    _hasNext = false;
                }
                return result;
            }
            catch (DatasourceNotAuthorizedException)
            {
                // Authorization failures pass through unchanged so callers can tell them apart;
                // anything else is wrapped below with the original message text.
                throw;
            }
            catch (Exception ex)
            {
                throw new DatasourceEndpointException("Exception in GetNextNumberReplicationData(): " + ex.Message);
            }
        }

        public override IEnumerable<string> GetNextJsonReplicationData(int count)
        {
            throw new NotImplementedException();
        }

        public override bool HasNext
        {
            get { return _hasNext; }
        }

        public override int RecordsPerRequest
        {
            // A page with fewer companies than this is treated as the last one.
            get { return 500; }
        }

        private IEnumerable<Company> getCompaniesFromXml(XDocument doc)
        {
            // Matches company elements at any depth, and each enumeration of the result builds
            // fresh Company objects.
            return from p in doc.Descendants("company")
                   select new Company(p);
        }

        /// <summary>
        /// Builds one record per phone number of each company, all sharing the company's
        /// identifier, name, type and pop-up address. A company without numbers adds nothing but
        /// still counts toward progress.
        /// </summary>
        private IEnumerable<NumberReplicationDataRecord> getReplicationDataFromCompanies(IEnumerable<Company> companies)
        {
            // create NumberReplicationDataRecords for each phone number of each contact

            int progress = 0;
            int count = companies.Count();
            
            List<NumberReplicationDataRecord> replicationData = new List<NumberReplicationDataRecord>();

            // A single builder is reused and only its Path is replaced per company, so scheme,
            // host and port come from the base address.
            UriBuilder uri = new UriBuilder(_baseUri);

            // Progress is reported after each company with a zero-based index, 0 through count-1,
            // against the company count.
            foreach (Company c in companies)
            {
                // build PopUp URI, e.g. <base uri>/companies/13928
                uri.Path = "companies/" + c.Identifier;

                // now add a NumberReplicationDataRecord for each phone number..
                foreach (PhoneNumber pn in c.PhoneNumbers)
                {
                    // AbsoluteUri is read anew for each record, so every record gets the link of
                    // the company currently in the loop.
                    NumberReplicationDataRecord rec = new NumberReplicationDataRecord
                    {
                        Identifier = c.Identifier,
                        DisplayName = c.DisplayName,
                        Type = c.Type,
                        PhoneLabel = pn.Label,
                        PhoneNumber = pn.Number,
                        PopUpUri = uri.Uri.AbsoluteUri
                    };
                    replicationData.Add(rec);
                }
                // log
                fireProgress("Processing Highrise Company: " + c.DisplayName, progress++, count);
            }
            return replicationData;
        }
    }
}
