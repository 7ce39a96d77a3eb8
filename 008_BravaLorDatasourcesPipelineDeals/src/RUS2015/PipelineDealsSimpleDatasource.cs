/*
 * Turns PipelineDeals companies and people into flat phone records, one for each non-empty phone
 * field, and serves them in portions. DatasourceInitialize reads and checks the settings, and
 * DatasourcePrepareForRead starts the endpoint enumerator on the first endpoint.
 * DatasourceReadNextData pulls raw entries from the base class, expands each into records for that
 * endpoint's phone keys, and moves to the next endpoint once the current one is finished.
 * FinishedReading becomes true only after the last endpoint is exhausted and all of its records
 * have been handed out.
 */
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.PipelineDeals.RUS2015
{
    public class PipelineDealsSimpleDatasource : PipelineDealsDatasourceBase, IDatasource
    {
        /// <summary>
        /// Each identifier equals the name of a PipelineDealsSimplePhoneRecord property.
        /// </summary>
        const string constIdentifier = "Identifier";
        const string constDisplayName = "DisplayName";
        const string constPhoneNumber = "PhoneNumber";
        const string constPhoneLabel = "PhoneLabel";
        const string constPopUpUri = "PopUpUri";
        const string constType = "Type";

        private PipelineDealsSimpleSettings _settings;
        /// <summary>
        /// Current decides which record expansion DatasourceReadNextData applies to the entries it
        /// receives.
        /// </summary>
        IEnumerator<PipelineDealsEndpoint> _endpointEnumerator;

        /// <summary>
        /// Expanded records not yet returned; one company entry can produce up to five records, so
        /// this can grow well past a portion.
        /// </summary>
        private List<PipelineDealsSimplePhoneRecord> _data;

        #region PipelineDealsSimplePhoneRecord
        /// <summary>
        /// One phone number of one company or person; an entry with several numbers gives several
        /// records that share Identifier and DisplayName.
        /// </summary>
        private class PipelineDealsSimplePhoneRecord
        {
            private const string PopupUrl = "https://www.pipelinedeals.com/{0}/{1}";

            public string Identifier { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }

            /// <summary>
            /// Example: Type "Person" with Identifier "42" fills the pattern with "people" and
            /// "42"; any Type other than Company or Person yields an empty string.
            /// </summary>
            public string PopUpUri
            {
                get
                {
                    switch (Type)
                    {
                        case "Company":
                            return string.Format(PopupUrl, "companies", Identifier);
                        case "Person":
                            return string.Format(PopupUrl, "people", Identifier);
                    }
                    return string.Empty;
                }
            }
        }
        #endregion

        #region PipelineDealsCompanySimplePhoneRecord
        private class PipelineDealsCompanySimplePhoneRecord : PipelineDealsSimplePhoneRecord
        {
            /// <summary>
            /// PhoneKey is both the JSON property read and the stored label, so the label is the
            /// raw key, such as "phone1".
            /// </summary>
            public PipelineDealsCompanySimplePhoneRecord(JToken Company, string PhoneKey)
            {
                this.Identifier = Company["id"].ToString();
                this.DisplayName = Company["name"].ToString();
                this.Type = "Company";
                this.PhoneLabel = PhoneKey;
                this.PhoneNumber = Company[PhoneKey].ToString();
            }
        }
        #endregion
        #region PipelineDealsPersonSimplePhoneRecord
        private class PipelineDealsPersonSimplePhoneRecord : PipelineDealsSimplePhoneRecord
        {
            /// <summary>
            /// DisplayName keeps only the non-empty name parts, so first name "Ann" with an empty
            /// last name gives "Ann ", and two empty parts leave it null.
            /// </summary>
            public PipelineDealsPersonSimplePhoneRecord(JToken Person, string PhoneKey)
            {
                this.Identifier = Person["id"].ToString();
                string firstName = Person["first_name"].ToString();
                string lastName = Person["last_name"].ToString();

                if (!String.IsNullOrEmpty(firstName))
                    this.DisplayName += firstName + ' ';

                if (!String.IsNullOrEmpty(lastName))
                    this.DisplayName += lastName;

                this.Type = "Person";
                this.PhoneLabel = PhoneKey;
                this.PhoneNumber = Person[PhoneKey].ToString();
            }
        }
        #endregion
        #region Interface Methods
        /// <summary>
        /// Throws ArgumentException when the ApiKey is null or empty, and returns the parsed
        /// settings serialized back to JSON.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings)
        {
            _settings = JsonConvert.DeserializeObject<PipelineDealsSimpleSettings>(JsonDatasourceSettings);

            if (string.IsNullOrEmpty(_settings.ApiKey))
            {
                throw new ArgumentException("Please provide a valid ApiKey. Go to the admin section of the PipelineDeals app to enable the api en fetch the api key");
            }

            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        /// <summary>
        /// Always -1, since each entry expands into a varying number of phone records and the count
        /// is not known before reading.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        /// <summary>
        /// Starts on the first endpoint, Companies; the constructor of the base class always
        /// supplies two endpoints, so MoveNext has one to move to here.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            _data = new List<PipelineDealsSimplePhoneRecord>();

            _endpointEnumerator = Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();
            initializeEndpoint(_endpointEnumerator.Current);
        }

        /// <summary>
        /// When an endpoint finishes, the enumerator advances and initializeEndpoint resets the
        /// base state, so FinishedReadingEndpoint turns false and the loop goes on with People.
        /// After People, MoveNext fails and the loop exits with FinishedReadingEndpoint still true.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (_data.Count < Portion & !FinishedReadingEndpoint)
            {
                // Asks for Portion raw entries, but each one can expand into zero to five records,
                // so the loop may call this several times.
                var entries = this.ReadNextDataFromPipelineDeals(Portion);
                if (entries != null)
                {
                    // The endpoint name picks the phone keys; an endpoint with any other name
                    // would add no records.
                    switch (_endpointEnumerator.Current.Name)
                    {
                        case "Companies":
                            foreach (var record in entries)
                            {
                                // Each phone key gives a separate record, and those with an empty
                                // number are dropped by addIfValidRecord.
                                addIfValidRecord(new PipelineDealsCompanySimplePhoneRecord(record, "fax"));
                                addIfValidRecord(new PipelineDealsCompanySimplePhoneRecord(record, "phone1"));
                                addIfValidRecord(new PipelineDealsCompanySimplePhoneRecord(record, "phone2"));
                                addIfValidRecord(new PipelineDealsCompanySimplePhoneRecord(record, "phone3"));
                                addIfValidRecord(new PipelineDealsCompanySimplePhoneRecord(record, "phone4"));
                            }
                            break;
                        case "People":
                            foreach (var record in entries)
                            {
                                addIfValidRecord(new PipelineDealsPersonSimplePhoneRecord(record, "fax"));
                                addIfValidRecord(new PipelineDealsPersonSimplePhoneRecord(record, "home_phone"));
                                addIfValidRecord(new PipelineDealsPersonSimplePhoneRecord(record, "mobile"));
                                addIfValidRecord(new PipelineDealsPersonSimplePhoneRecord(record, "phone"));
                            }
                            break;
                    }
                }
                if (FinishedReadingEndpoint)
                {
                    if (_endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        FinishedReading = true;
                    }
                }
            }

            int count = _data.Count();
            int take = Portion;
            // Before the end, take stays Portion, which the loop guarantees is available in _data.
            // Reading finishes only once the last endpoint is read and the buffer empties in this call.
            FinishedReading = FinishedReadingEndpoint && count <= Portion;
            if (FinishedReading)
            {
                take = count;
            }
            // Records beyond take stay in _data for the next call.
            var result = _data.GetRange(0, take);
            _data.RemoveRange(0, take);

            return result;
        }

        /// <summary>
        /// Only the record buffer is released, so a new read has to call DatasourcePrepareForRead
        /// first, or _data is null.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            _data = null;
        }
        #endregion

        /// <summary>
        /// A record is kept only when the phone value read for its key is non-empty.
        /// </summary>
        private void addIfValidRecord(PipelineDealsSimplePhoneRecord record)
        {
            if (!string.IsNullOrEmpty(record.PhoneNumber))
            {
                _data.Add(record);
            }
        }

        /// <summary>
        /// Six fields: PhoneNumber is the only one typed as a phone number, and the other five are
        /// custom.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            return new List<DatasourceField>() 
            {
                new DatasourceField
                {
                    Identifier = constIdentifier,
                    FieldLabel = constIdentifier,
                    FieldType = DatasourceFieldType.Custom
                },
                new DatasourceField
                {
                    Identifier = constDisplayName,
                    FieldLabel = constDisplayName,
                    FieldType = DatasourceFieldType.Custom
                },
                new DatasourceField
                {
                    Identifier = constType,
                    FieldLabel = constType,
                    FieldType = DatasourceFieldType.Custom
                },
                new DatasourceField
                {
                    Identifier = constPhoneNumber,
                    FieldLabel = constPhoneNumber,
                    FieldType = DatasourceFieldType.PhoneNumber
                },
                new DatasourceField
                {
                    Identifier = constPhoneLabel,
                    FieldLabel = constPhoneLabel,
                    FieldType = DatasourceFieldType.Custom
                },
                new DatasourceField
                {
                    Identifier = constPopUpUri,
                    FieldLabel = constPopUpUri,
                    FieldType = DatasourceFieldType.Custom
                }
            };
        }

        /// <summary>
        /// Logs the switch, then resets the base paging and buffer for this endpoint using the
        /// settings checked in DatasourceInitialize.
        /// </summary>
        private void initializeEndpoint(PipelineDealsEndpoint PipelineDealsEndpoint)
        {
            fireLog(DatasourceLogLevel.Normal, string.Format("Read data from Endpoint \"{0}\"", PipelineDealsEndpoint.Name));
            InitializePipelineDeals(_settings, PipelineDealsEndpoint);
        }
    }
}
