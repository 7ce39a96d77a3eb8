/*
 * Turns the registered Carerix endpoints into a paged stream of phone rows for the DatasourceBase
 * framework. DatasourceInitialize reads the settings and lets the subclass complete them.
 * DatasourcePrepareForRead resets the counters and opens the first endpoint. Each
 * DatasourceReadNextData call pulls raw records through GetDataPortion and the subclass's
 * GetApiData, maps them with FillPhoneRecords and returns up to the requested number, moving to
 * the next endpoint when one is used up. Two buffers persist between calls: endpointData holds
 * downloaded records not yet mapped, and filledPhoneRecords holds mapped rows not yet returned.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public abstract class DatasourceBaseCarerix : DatasourceBase
    {
        /// <summary>
        /// Raw records of the current endpoint that have been downloaded but not yet handed to
        /// FillPhoneRecords. It is replaced in InitializeEndpoint.
        /// </summary>
        protected List<JToken> endpointData;

        /// <summary>
        /// Mapped rows waiting to be returned. Rows from one endpoint can remain here when the read
        /// moves on to the next endpoint.
        /// </summary>
        protected List<PhoneRecords> filledPhoneRecords;

        protected CarerixSettings settings;

        protected CarerixEndpoint endpoint;

        protected List<CarerixEndpoint> endpoints;

        /// <summary>
        /// Stays on the current endpoint while it is being read; FillPhoneRecords and the progress
        /// handler both read Current.
        /// </summary>
        protected IEnumerator<CarerixEndpoint> endpointEnumerator;

        protected bool endpointsDone;

        /// <summary>
        /// Progress last reported for the current endpoint. InitializeEndpoint adds it to
        /// allendpointprogress when the next endpoint starts.
        /// </summary>
        protected int endpointProgress;

        protected int? endpointTotalRecords;

        protected int allendpointprogress;

        protected int? totalRecords;

        /// <summary>
        /// Set when a page returns fewer records than asked for, or when no page is returned at
        /// all.
        /// </summary>
        protected bool finishedDownloading;

        /// <summary>
        /// Set only after the download has ended and endpointData has been fully handed out.
        /// </summary>
        protected bool finishedReadingEndpoint;

        /// <summary>
        /// Offset of the next page; it advances by the page size after each full page.
        /// </summary>
        protected int startIndex;

        protected int progress;

        protected abstract CarerixSettings InitSpecificDatasource(CarerixSettings settings);

        protected abstract void addEndpoints();

        public abstract int RequestSizeLimit { get; }

        protected abstract JToken GetApiData(string endPointApiRequest, int startIndex, int maxResultsDatasourceSpecific, string authenticationHeader);

        protected abstract List<PhoneRecords> FillPhoneRecords(IEnumerable<JToken> data);

        protected class PhoneRecords
        {
            public string Identifier { get; set; }

            public string PhoneLabel { get; set; }

            public string PhoneNumber { get; set; }

            public string DisplayName { get; set; }

            public string PopUrl { get; set; }

            public string Type { get; set; }
        }

        /// <summary>
        /// The total is not known in advance, so -1 is reported.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotSupportedException();
        }

        protected override void DatasourceFinalize()
        {
            filledPhoneRecords = null;
        }

        /// <summary>
        /// The subclass is given the same object that is stored in the settings field, so any
        /// header it fills in appears in the serialized settings returned here.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            settings = JsonConvert.DeserializeObject<CarerixSettings>(JsonDatasourceSettings);
            InitSpecificDatasource(settings);

            if (settings == null) { throw new System.ArgumentNullException("Missing settings"); }
            // Sends endpoint progress events through the handler below, which turns them into
            // overall progress messages.
            OnEndpointProgressInfo += SpecificDatasource_OnEndpointProgressInfo;

            fireLog(DatasourceLogLevel.Info, $"Processed settings: \"{settings}\"");

            return JsonConvert.SerializeObject(settings);
        }

        /// <summary>
        /// MoveNext is called once so that Current is the first endpoint. InitializeEndpoint reads
        /// that endpoint's Name, so at least one endpoint must be registered.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            filledPhoneRecords = new List<PhoneRecords>();

            allendpointprogress = 0;
            totalRecords = 0;

            endpointProgress = 0;
            endpointTotalRecords = 0;

            endpointsDone = false;

            endpointEnumerator = Endpoints.GetEnumerator();
            endpointEnumerator.MoveNext();

            InitializeEndpoint(endpointEnumerator.Current);
        }

        /// <summary>
        /// Downloads and maps records until enough rows are buffered or every endpoint is done. For
        /// example, with a request of 50, one page of 50 companies may map to 80 rows; 50 are
        /// returned and 30 stay buffered for the next call.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int requestSizeDatasourceBase)
        {
            while (filledPhoneRecords.Count < requestSizeDatasourceBase & !endpointsDone)
            {
                var dataPortion = GetDataPortion(requestSizeDatasourceBase); /* get DataPortion returns a list of JTokens*/
                if (dataPortion != null) { FillPhoneRecords(dataPortion); }

                // FinishedReadingEndpoint is true only after the endpoint's download has ended and
                // its buffer is empty, so moving on never drops records.
                if (FinishedReadingEndpoint)
                {
                    if (endpointEnumerator.MoveNext())
                    {
                        InitializeEndpoint(endpointEnumerator.Current);
                    }
                    else
                    {
                        endpointsDone = true;
                    }
                }
            }

            var totalPhoneRecords = filledPhoneRecords.Count;
            var count = requestSizeDatasourceBase;

            // When fewer rows remain than were requested, all of them are returned.
            // FinishedReading is set only once the last endpoint is also done.
            if (count >= totalPhoneRecords)
            {
                count = totalPhoneRecords;
                if (endpointsDone) FinishedReading = true;
            }

            // The oldest rows are taken and then removed, so rows leave the buffer in the order
            // they were mapped.
            var records = filledPhoneRecords.GetRange(0, count);
            filledPhoneRecords.RemoveRange(0, count);

            return records;
        }

        /// <summary>
        /// Page size is the requested size capped at RequestSizeLimit, so a request of 250 fetches
        /// pages of 100. A page shorter than the page size ends the download. If the last page is
        /// exactly full, one more request follows; it returns an empty array and ends the download.
        /// </summary>
        private IEnumerable<JToken> GetDataPortion(int requestSizeDatasourceBase)
        {
            var maxResults = requestSizeDatasourceBase > RequestSizeLimit ? RequestSizeLimit : requestSizeDatasourceBase;

            while (endpointData.Count < maxResults && !finishedDownloading)
            {
                var apiData = GetApiData(endpoint.ApiRequest, startIndex, maxResults, settings.AuthenticationHeader);
                if (apiData != null)
                {
                    // GetApiData hands every page on as an array; anything else would be skipped
                    // without ending the download.
                    if (apiData.Type == JTokenType.Array)
                    {
                        IEnumerable<JToken> items = apiData;
                        endpointData.AddRange(items);

                        if (items.Count() < maxResults) { finishedDownloading = true; }
                        else { startIndex += maxResults; }

                        // Counts raw records downloaded for this endpoint and reports them with no
                        // known total.
                        progress += items.Count();
                        fireDatasourceEndpointProgressInfo(progress, null);
                    }
                }
                else
                {
                    finishedDownloading = true;
                }
            }

            var totalItems = endpointData.Count;
            var count = requestSizeDatasourceBase;

            // The endpoint is marked as read only when the download has ended and this call takes
            // everything that is left.
            if (count >= totalItems)
            {
                count = totalItems;
                if (finishedDownloading) { finishedReadingEndpoint = true; }
            }

            // Returns at most requestSizeDatasourceBase records, oldest first. Any records beyond
            // that stay buffered for the next call.
            var portion = endpointData.GetRange(0, count);
            endpointData.RemoveRange(0, count);

            return portion;
        }

        /// <summary>
        /// Endpoints are registered here, before any derived constructor body runs, so addEndpoints
        /// may rely only on this list.
        /// </summary>
        protected DatasourceBaseCarerix()
        {
            endpoints = new List<CarerixEndpoint>();
            addEndpoints();
        }

        protected IEnumerable<CarerixEndpoint> Endpoints
        {
            get { return endpoints; }
        }

        protected bool FinishedReadingEndpoint
        {
            get { return finishedReadingEndpoint; }
        }

        /// <summary>
        /// Overall progress is the sum for the endpoints already finished plus the current
        /// endpoint's count.
        /// </summary>
        protected void SpecificDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            endpointProgress = e.Progress;
            endpointTotalRecords = e.TotalRecords;

            fireProgressInfo($"Reading Data from {endpointEnumerator.Current.Name}", progress: allendpointprogress + endpointProgress);
        }

        /// <summary>
        /// Resets all per-endpoint paging state. It also adds the previous endpoint's final
        /// progress to the running total; on the first call that value is 0, set in
        /// DatasourcePrepareForRead.
        /// </summary>
        protected void InitializeEndpoint(CarerixEndpoint Endpoint)
        {
            fireLog(DatasourceLogLevel.Info, $"Read data from Endpoint \"{Endpoint.Name}\"");
            endpoint = Endpoint;

            endpointData = new List<JToken>();

            startIndex = 0;
            progress = 0;

            finishedReadingEndpoint = false;
            finishedDownloading = false;

            allendpointprogress += endpointProgress;
            totalRecords = totalRecords + endpointTotalRecords;
        }

        /// <summary>
        /// The field identifiers match the PhoneRecords property names. PhoneNumber is typed as a
        /// phone number, DisplayName as a name, PopUrl as a URL, and the remaining fields as
        /// custom.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            string IDENTIFIER = "Identifier";
            string DISPLAYNAME = "DisplayName";
            string PHONENUMBER = "PhoneNumber";
            string PHONELABEL = "PhoneLabel";
            string POPURL = "PopUrl";
            string TYPE = "Type";

            var fields = new List<DatasourceField>();
            fields.Add(new DatasourceField() { Identifier = IDENTIFIER, FieldLabel = IDENTIFIER, FieldType = DatasourceFieldType.Custom });
            fields.Add(new DatasourceField() { Identifier = DISPLAYNAME, FieldLabel = DISPLAYNAME, FieldType = DatasourceFieldType.Name });
            fields.Add(new DatasourceField() { Identifier = PHONENUMBER, FieldLabel = PHONENUMBER, FieldType = DatasourceFieldType.PhoneNumber });
            fields.Add(new DatasourceField() { Identifier = PHONELABEL, FieldLabel = PHONELABEL, FieldType = DatasourceFieldType.Custom });
            fields.Add(new DatasourceField() { Identifier = POPURL, FieldLabel = POPURL, FieldType = DatasourceFieldType.Url });
            fields.Add(new DatasourceField() { Identifier = TYPE, FieldLabel = TYPE, FieldType = DatasourceFieldType.Custom });
            return fields;
        }
    }
}
