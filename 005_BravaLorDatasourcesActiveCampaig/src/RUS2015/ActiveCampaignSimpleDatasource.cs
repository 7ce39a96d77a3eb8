/*
 * Turns ActiveCampaign contacts into flat phone records for the datasource framework.
 * DatasourceInitialize validates the JSON settings and subscribes to endpoint progress, and
 * DatasourcePrepareForRead resets the buffers and starts the first endpoint.
 * DatasourceReadNextData is then called repeatedly: it pulls raw JTokens from the base class
 * ReadNextData, wraps them as records and drops those without a phone number. When an endpoint is
 * exhausted, the enumerator moves on to the next one; after the last, FinishedReading is set once
 * the buffer is drained. Progress events from the base class are combined with the totals of
 * finished endpoints into one overall progress report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.RUS2015.Events;

namespace BravaLor.Datasources.ActiveCampaign.RUS2015
{
    public class ActiveCampaignSimpleDatasource : ActiveCampaignDatasourceBase
    {
        /// <summary>
        /// Field identifiers; each one equals the name of a property on
        /// ActiveCampaignSimplePhoneRecord.
        /// </summary>
        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constType = "Type";
        private const string constPopUpUri = "PopUpUri";

        private ActiveCampaignSimpleSettings _settings;
        /// <summary>
        /// Walks Endpoints in order; Current names the endpoint being read, and the progress
        /// handler also uses it.
        /// </summary>
        private IEnumerator<ActiveCampaignEndpoint> _endpointEnumerator;
        /// <summary>
        /// Records built but not yet returned, kept across DatasourceReadNextData calls; it is null
        /// after DatasourceFinalize.
        /// </summary>
        private List<ActiveCampaignSimplePhoneRecord> _data;
        /// <summary>
        /// Set once the enumerator has no endpoint left, which allows DatasourceReadNextData to
        /// return a short final portion.
        /// </summary>
        private bool _endpointsDone;

        /// <summary>
        /// Latest progress reported for the current endpoint; it is folded into _progress when the
        /// next endpoint starts.
        /// </summary>
        private int _endpointProgress;
        private int? _endpointTotalRecords;
        private int _progress;
        /// <summary>
        /// Nullable totals: if either operand is null, the total passed in the progress report is
        /// null.
        /// </summary>
        private int? _totalRecords;

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Reports the endpoint names, which with only the contacts endpoint registered is a
            // single-element array.
            return Endpoints.Select(e => e.Name).ToArray();
        }
        /// <summary>
        /// AccountUrl and ApiKey are required. A missing ApiUrl defaults to AccountUrl, so the
        /// returned JSON always contains an ApiUrl. JSON text of null deserializes to null and
        /// fails the first check.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings)
        {
            // Reads Settings and configures the Datasource for later usage
            _settings = JsonConvert.DeserializeObject<ActiveCampaignSimpleSettings>(JsonDatasourceSettings);
            if (_settings == null)
            {
                throw new ArgumentException("Invalid ActiveCampaign settings.");
            }
            if (_settings.AccountUrl == null)
            {
                throw new ArgumentNullException("AccountUrl");
            }
            if (_settings.ApiUrl == null)
            {
                _settings.ApiUrl = _settings.AccountUrl;
            }
            if (_settings.ApiKey == null)
            {
                throw new ArgumentNullException("ApiKey");
            }

            // The handler reads _endpointEnumerator.Current, so DatasourcePrepareForRead must set
            // the enumerator before any progress event fires.
            OnEndpointProgressInfo += ActiveCampaignSimpleDatasource_OnEndpointProgressInfo;

            // Normalizes Settings back into Json and returns it
            return JsonConvert.SerializeObject(_settings);
        }

        private void ActiveCampaignSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;

            // Example: with 40 records counted on earlier endpoints and 20 on this one, a progress
            // of 60 is reported.
            fireProgressInfo(string.Concat("Reading Data from ", _endpointEnumerator.Current.Name), _progress + _endpointProgress, _totalRecords + _endpointTotalRecords);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            
            // The fields are fixed, so nothing here is derived from the data.
            return createDatasourceFields();
        }
        /// <summary>
        /// Must follow DatasourceInitialize, since initializeEndpoint passes _settings to the base
        /// class.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            // Prepares temporary storage space
            _data = new List<ActiveCampaignSimplePhoneRecord>();

            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;

            // initialize data collection
            _endpointsDone = false;
            _endpointEnumerator = Endpoints.GetEnumerator();
            // MoveNext must be called before Current is valid; with the contacts endpoint
            // registered in the base constructor, it returns true.
            _endpointEnumerator.MoveNext();
            initializeEndpoint(_endpointEnumerator.Current);
        }
        protected override int DatasourceGetTotalRecords()
        {
            // No count is available in advance; records are paged until a short page arrives.
            return -1;
        }
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            // Keeps reading until enough records survive the phone filter. For example, with
            // Portion 10, 10 raw contacts come back; if 3 lack a phone only 7 are kept, so a
            // second batch is pulled before 10 are returned.
            while (_data.Count < Portion & !FinishedReadingEndpoint)
            {
                // the entity name is here used as an distinctor of the actual endpoint
                string entityName = _endpointEnumerator.Current.Name;

                // get and process next chunk of data
                IEnumerable<JToken> currentInput = ReadNextData(Portion);

                if (currentInput != null)
                {
                    // Only the Contacts name is handled; records from an endpoint with any other
                    // name are read but produce no rows.
                    switch (entityName)
                    {
                        case "Contacts":
                            {
                                foreach (JToken contactJson in currentInput)
                                {
                                    addIfValidRecord(new ActiveCampaignContactSimplePhoneRecord(contactJson, "phone", _settings.AccountUrl));
                                }
                                break;
                            }
                    }
                }

                // if the end is reached then proceed with the next enpoint
                if (FinishedReadingEndpoint)
                {
                    // initializeEndpoint resets the base reader, which clears
                    // FinishedReadingEndpoint, so the loop continues with the new endpoint.
                    if (_endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            // return the requested amount of new records
            int take = Portion;
            // Until all endpoints are done the buffer is known to hold at least Portion records,
            // so taking Portion is safe. Reading finishes only once the buffer empties in this call.
            if (_endpointsDone)
            {
                int dataCount = _data.Count;
                FinishedReading = dataCount <= Portion;
                if (dataCount < Portion)
                    take = dataCount;
            }

            // RemoveRange shifts the remaining records to the front, so the next call starts where
            // this one stopped.
            List<ActiveCampaignSimplePhoneRecord> result = _data.GetRange(0, take);
            _data.RemoveRange(0, take);

            return result;
        }

        protected override void DatasourceFinalize()
        {
            // Releases the buffered records; reading again requires DatasourcePrepareForRead to
            // create a new buffer.
            _data = null;
        }

        /// <summary>
        /// Records with a null or empty phone number are discarded without a log entry.
        /// </summary>
        private void addIfValidRecord(ActiveCampaignSimplePhoneRecord record)
        {
            // check if the record is valid
            if (!string.IsNullOrEmpty(record.PhoneNumber))
            {
                // all is okay, add it for later export
                _data.Add(record);
            }
        }

        // specialized version of DatasourceBase.createFields
        // as the fields in this specific Datasource are fixed
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            // creates the fixed fields of this Datasource
            var fields = new List<DatasourceField>();

            fields.Add(new DatasourceField()
            {
                Identifier = constIdentifier,
                FieldLabel = constIdentifier,
                FieldType = DatasourceFieldType.Custom
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constDisplayName,
                FieldLabel = constDisplayName,
                FieldType = DatasourceFieldType.Custom
            });

            // PhoneNumber is the only field given the PhoneNumber type; the other five are Custom.
            fields.Add(new DatasourceField()
            {
                Identifier = constPhoneNumber,
                FieldLabel = constPhoneNumber,
                FieldType = DatasourceFieldType.PhoneNumber
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constPhoneLabel,
                FieldLabel = constPhoneLabel,
                FieldType = DatasourceFieldType.Custom
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constType,
                FieldLabel = constType,
                FieldType = DatasourceFieldType.Custom
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constPopUpUri,
                FieldLabel = constPopUpUri,
                FieldType = DatasourceFieldType.Custom
            });

            return fields;
        }

        public ActiveCampaignSimpleDatasource()
        {
        }

        /// <summary>
        /// The first call adds zeros. Later calls add the last progress reported by the finished
        /// endpoint, while the base class restarts its own count at zero.
        /// </summary>
        private void initializeEndpoint(ActiveCampaignEndpoint ActiveCampaignEndpoint)
        {
            fireLog(DatasourceLogLevel.Info, string.Format("Read data from Endpoint \"{0}\"", ActiveCampaignEndpoint.Name));
            
            Initialize(_settings, ActiveCampaignEndpoint);

            _progress += _endpointProgress;
            _totalRecords += _endpointTotalRecords;
        }

        /// <summary>
        /// Fills a record from one contact JSON token: the phone text comes from the key named in
        /// PhoneKey, which also becomes PhoneLabel, plus the name and a link into the account web
        /// app.
        /// </summary>
        private class ActiveCampaignContactSimplePhoneRecord : ActiveCampaignSimplePhoneRecord
        {
            public ActiveCampaignContactSimplePhoneRecord(JToken Contact, string PhoneKey, string Url) : 
                base(Contact)
            {
                PhoneLabel = PhoneKey;

                JToken phone = Contact[PhoneKey];
                if (phone != null)
                    PhoneNumber = phone.ToString();

                JToken name = Contact["name"];
                if (name != null)
                    DisplayName = name.ToString();

                Type = "Contact";

                // Trace: with an id of "42", the path becomes app/contacts/42, while the scheme,
                // host and port come from Url. A missing id leaves the path as app/contacts/.
                UriBuilder uriBuilder = new UriBuilder(Url);
                uriBuilder.Path = string.Format("app/contacts/{0}", Identifier);

                PopUpUri = uriBuilder.Uri.ToString();
            }
        }

        /// <summary>
        /// Base record holding the value of the entity's "id" key; Identifier stays null when that
        /// key is absent.
        /// </summary>
        private class ActiveCampaignSimplePhoneRecord
        {
            private readonly string identifier;

            public ActiveCampaignSimplePhoneRecord(JToken Entity)
            {
                JToken id = Entity["id"];
                if (id != null)
                {
                    // parses ["id"]
                    this.identifier = id.ToString();
                }
            }
            public string Identifier { get { return identifier; } }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PopUpUri { get; set; }
        }
    }
}
