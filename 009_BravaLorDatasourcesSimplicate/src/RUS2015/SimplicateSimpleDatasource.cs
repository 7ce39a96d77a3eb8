/*
 * Reads every endpoint in turn and flattens each organization or person into one row per non-empty
 * phone number, using six fixed fields. DatasourcePrepareForRead places an enumerator on the first
 * endpoint. DatasourceReadNextData then pulls raw records from the base reader, turns them into
 * phone records, and moves to the next endpoint whenever the base reports one finished. A handler
 * on the base's per-page progress event adds the counts of finished endpoints to the current one,
 * so progress keeps growing across endpoints.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BravaLor.Datasources.Simplicate.RUS2015
{
    public class SimplicateSimpleDatasource : SimplicateDatasourceBase, BravaLor.Datasources.RUS2015.Interface.IDatasource
    {
        /// <summary>
        /// Its property names equal the field identifiers built in createDatasourceFields. A
        /// missing "id" or "simplicate_url" key leaves the value null.
        /// </summary>
        private class SimplicateSimplePhoneRecord
        {
            private readonly string identifier;
            private readonly string popupUri;

            public SimplicateSimplePhoneRecord(JToken Entity)
            {
                var id = Entity["id"];
                var simpli_url = Entity["simplicate_url"];

                if (id != null)
                    identifier = id.ToString();
                if (simpli_url != null)
                    popupUri = simpli_url.ToString();
            }

            public string Identifier
            {
                get { return identifier; }
            }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }

            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PopUpUri
            {
                get { return popupUri; }
            }
        }
        /// <summary>
        /// Gives at most one record per organization. When the key is absent PhoneNumber stays
        /// null, and addIfValidRecord drops the record.
        /// </summary>
        private class SimplicateOrganizationSimplePhoneRecord : SimplicateSimplePhoneRecord
        {
            /// <summary>
            /// Creates an organization record for every phonenumberfield that is exported correctly.
            /// </summary>
            /// <param name="Entity"></param>
            /// <param name="PhoneKey"></param>
            public SimplicateOrganizationSimplePhoneRecord(JToken Entity, string PhoneKey) : base(Entity)
            {
                var phone = Entity[PhoneKey];
                if (phone != null)
                {
                    PhoneLabel = PhoneKey;
                    PhoneNumber = phone.ToString();
                }

                var name = Entity["name"];
                if (name != null) DisplayName = name.ToString();

                Type = "Organization";
            }
        }
        private class SimplicatePersonSimplePhoneRecord : SimplicateSimplePhoneRecord
        {
            /// <summary>
            /// Creates a person record for a given phonenumberfield that is exported correctly.
            /// </summary>
            /// <param name="Entity"></param>
            /// <param name="PhoneKey"></param>
            public SimplicatePersonSimplePhoneRecord(JToken Entity, string PhoneKey) : base(Entity)
            {
                var phone = Entity[PhoneKey];
                if (phone != null)
                {
                    PhoneLabel = PhoneKey;
                    PhoneNumber = phone.ToString();
                }

                var name = Entity["full_name"];
                // DisplayName is still null here, so the concatenation yields just the text of
                // full_name.
                if (name != null) DisplayName = DisplayName + name;

                Type = "Person";
            }
        }
        /// <summary>
        /// The base constructor first copies PhoneKey from the person itself. The link's value
        /// replaces it only when the link has that key, so a link without work_phone still yields
        /// the person's own work_phone, if any. Identifier, name and URL always come from the
        /// person.
        /// </summary>
        private class SimplicateContactLinkedToOrganizationSimplePhoneRecord : SimplicatePersonSimplePhoneRecord
        {
            /// <summary>
            /// Creates a person record for a givin organization link
            /// </summary>
            /// <param name="Person"></param>
            /// <param name="Link"></param>
            public SimplicateContactLinkedToOrganizationSimplePhoneRecord(JToken Person, JToken Link, string PhoneKey) : base(Person, PhoneKey)
            {
                var link_phone = Link[PhoneKey];
                if (link_phone != null)
                {
                    PhoneLabel = PhoneKey;
                    PhoneNumber = link_phone.ToString();
                }
            }
        }

        /// <summary>
        /// Field identifiers, kept identical to the record property names.
        /// </summary>
        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constType = "Type";
        private const string constPopUpUri = "PopUpUri";

        private SimplicateSimpleSettings _settings;
        private IEnumerator<SimplicateEndpoint> _endpointEnumerator;
        /// <summary>
        /// Phone records built but not yet returned. A single raw record can add several, so this
        /// list may exceed Portion.
        /// </summary>
        private List<SimplicateSimplePhoneRecord> _data;
        private bool _endpointsDone;
        /// <summary>
        /// Progress values of the current endpoint, copied from the latest base event.
        /// </summary>
        private int _endpointProgress = 0;
        private int? _endpointTotalRecords = 0;
        /// <summary>
        /// Running totals of the endpoints already finished. Because the totals are nullable, a
        /// single null added through the lifted + operator keeps _totalRecords null for the rest of
        /// the read.
        /// </summary>
        private int _progress = 0;
        private int? _totalRecords = 0;

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return Endpoints.Select(e => e.Name).ToArray();
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            // Only null is rejected, so empty strings pass until TestConnection uses them. No
            // endpoint name is needed, because all endpoints are read.
            _settings = JsonConvert.DeserializeObject<SimplicateSimpleSettings>(JsonDatasourceSettings);
            if (_settings == null)
            {
                throw new ArgumentException("Invalid Simplicate settings.");
            }
            if (_settings.Url == null)
            {
                throw new ArgumentNullException("Url");
            }
            if (_settings.ApiKey == null)
            {
                throw new ArgumentNullException("ApiKey");
            }
            if (_settings.ApiSecret == null)
            {
                throw new ArgumentNullException("ApiSecret");
            }
            TestConnection(_settings.Url, _settings.ApiKey, _settings.ApiSecret);

            // The handler reads _endpointEnumerator.Current, which is set by
            // DatasourcePrepareForRead before any download can raise the event.
            OnEndpointProgressInfo += SimplicateSimpleDatasource_OnEndpointProgressInfo;

            return JsonConvert.SerializeObject(_settings);
        }
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotSupportedException();
        }

        protected override void DatasourcePrepareForRead()
        {
            // Resets all progress and buffer state, so reading again on the same instance starts
            // from zero.
            _data = new List<SimplicateSimplePhoneRecord>();
            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;

            _endpointsDone = false;
            // a C# enumerator over a collection is different from a Delphi enumerator.
            // You have to put the enumerator at the start, before the first item.
            // After that, it works normal, when you start MoveNext in a while-loop, since MoveNext will return false after last item.
            _endpointEnumerator = Endpoints.GetEnumerator();
            // The list always holds two endpoints, so this MoveNext returns true and Current is
            // Organization.
            _endpointEnumerator.MoveNext();
            initializeEndpoint(_endpointEnumerator.Current);
        }
        /// <summary>
        /// Overall progress equals the finished endpoints' total plus the current endpoint's count.
        /// Example: Organization ended at 250 and Person has 100 downloaded, so 350 is reported.
        /// </summary>
        private void SimplicateSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;

            fireProgressInfo("Reading Data from " + _endpointEnumerator.Current.Name, _progress + _endpointProgress, _totalRecords + _endpointTotalRecords);
        }
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {


            // Loops until enough phone records are buffered or every endpoint is exhausted. Each
            // base call asks for Portion raw records, but one raw record can yield zero or several
            // rows.
            while (_data.Count < Portion & !_endpointsDone)
            {
                // The name is captured before reading, because the enumerator may advance at the
                // end of this pass.
                var endpointName = _endpointEnumerator.Current.Name;
                var data = ReadNextDataFromSimplicate(Portion);
                if (data != null)
                {
                    // Add records when necessary
                    switch (endpointName)
                    {
                        case "Organization":
                            {
                                foreach (var d in data)
                                {
                                    addIfValidRecord(new SimplicateOrganizationSimplePhoneRecord(d, "phone"));
                                }
                                break;
                            }
                        case "Person":
                            {
                                foreach (var d in data)
                                {
                                    // A person gives one row for its own "phone", plus two
                                    // candidate rows per linked organization, for work_phone and
                                    // work_mobile. Example: one link holding both numbers gives up
                                    // to three rows.
                                    addIfValidRecord(new SimplicatePersonSimplePhoneRecord(d, "phone"));

                                    var links = d["linked_as_contact_to_organization"];
                                    if (links != null)
                                    {
                                        // A link value that is not an array, or is an empty array,
                                        // adds nothing.
                                        if (links.Type == JTokenType.Array && links.Count() > 0)
                                        {
                                            foreach (var link in links)
                                            {
                                                addIfValidRecord(new SimplicateContactLinkedToOrganizationSimplePhoneRecord(d, link, "work_phone"));
                                                addIfValidRecord(new SimplicateContactLinkedToOrganizationSimplePhoneRecord(d, link, "work_mobile"));
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        // Endpoint names without a case here are read, but their records are
                        // discarded.
                        default:
                            break;
                    }
                }
                // The endpoint moves on only when the base has handed out its last record.
                // initializeEndpoint then resets the base offset for the next path.
                if (FinishedReadingEndpoint)
                {
                    // move to next enumerator. if none left, endpoints processing is done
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

            // Returns at most Portion records and keeps the surplus for the next call.
            // FinishedReading is set only when all endpoints are done and the remainder fits, so a
            // last call may return an empty list.
            var max = _data.Count;
            int count = Portion;
            if (max <= Portion)
            {
                count = max;

                // If all downloaded data is returned and downloading is finished
                if (_endpointsDone)
                    FinishedReading = true;
            }

            // Return neccesary data
            var toReturn = _data.GetRange(0, count);
            _data.RemoveRange(0, count);

            return toReturn;
        }
        protected override void DatasourceFinalize()
        {
            // After this, DatasourceReadNextData throws until DatasourcePrepareForRead builds a
            // new buffer.
            _data = null;
        }
        private void addIfValidRecord(SimplicateSimplePhoneRecord record)
        {
            // Drops records whose phone value is null or empty, so entities without that number
            // produce no row.
            if (!string.IsNullOrEmpty(record.PhoneNumber))
            {
                _data.Add(record);
            }
        }

        /// <summary>
        /// The fields are fixed and independent of the API data, so no download happens here. Only
        /// PhoneNumber and PopUpUri get special types.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            var SimplDatasourceFields = new List<DatasourceField>();
            SimplDatasourceFields.Add(new DatasourceField
            {
                Identifier = SimplicateSimpleDatasource.constIdentifier,
                FieldLabel = SimplicateSimpleDatasource.constIdentifier,
                FieldType = DatasourceFieldType.Custom
            });
            SimplDatasourceFields.Add(new DatasourceField
            {
                Identifier = SimplicateSimpleDatasource.constDisplayName,
                FieldLabel = SimplicateSimpleDatasource.constDisplayName,
                FieldType = DatasourceFieldType.Custom
            });
            SimplDatasourceFields.Add(new DatasourceField
            {
                Identifier = SimplicateSimpleDatasource.constPhoneNumber,
                FieldLabel = SimplicateSimpleDatasource.constPhoneNumber,
                FieldType = DatasourceFieldType.PhoneNumber
            });
            SimplDatasourceFields.Add(new DatasourceField
            {
                Identifier = SimplicateSimpleDatasource.constPhoneLabel,
                FieldLabel = SimplicateSimpleDatasource.constPhoneLabel,
                FieldType = DatasourceFieldType.Custom
            });
            SimplDatasourceFields.Add(new DatasourceField
            {
                Identifier = SimplicateSimpleDatasource.constType,
                FieldLabel = SimplicateSimpleDatasource.constType,
                FieldType = DatasourceFieldType.Custom
            });
            SimplDatasourceFields.Add(new DatasourceField
            {
                Identifier = SimplicateSimpleDatasource.constPopUpUri,
                FieldLabel = SimplicateSimpleDatasource.constPopUpUri,
                FieldType = DatasourceFieldType.Url
            });

            return SimplDatasourceFields;
        }
        /// <summary>
        /// Restarts the base reader on the endpoint's path, then adds the previous endpoint's last
        /// progress to the running totals. On the first call both endpoint values are 0, so the
        /// totals stay 0.
        /// </summary>
        private void initializeEndpoint(SimplicateEndpoint SimplicateEndpoint)
        {

            fireLog(DatasourceLogLevel.Info, string.Format("Read data from Endpoint \"{0}\"", SimplicateEndpoint.Name));

            InitializeSimplicate(_settings, SimplicateEndpoint.ApiRequest);
            _progress = _progress + _endpointProgress;
            _totalRecords = _totalRecords + _endpointTotalRecords;
        }
    }
}
