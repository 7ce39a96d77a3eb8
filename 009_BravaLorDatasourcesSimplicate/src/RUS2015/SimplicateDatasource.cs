/*
 * Reads the records of one configured Simplicate endpoint and offers their JSON properties as
 * datasource fields. DatasourceInitialize parses and checks the settings and makes a test call.
 * The _settings it stores drive every later method, so it must run first. Field creation samples
 * up to 1000 records through the base's paging reader and types each property of the first record
 * as a phone number or as custom. DatasourcePrepareForRead restarts that reader at offset 0, and
 * each DatasourceReadNextData hands back the next portion and copies the base's end-of-endpoint
 * flag into FinishedReading.
 */
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace BravaLor.Datasources.Simplicate.RUS2015
{
    public class SimplicateDatasource : SimplicateDatasourceBase, BravaLor.Datasources.RUS2015.Interface.IDatasource
    {
        private SimplicateSettings _settings;
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Returns the names from the base's endpoint list as a string array, in the order they
            // were added: Organization, then Person.
            return Endpoints.Select(e => e.Name).ToArray();
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            // JSON text "null" deserializes to null and lands in the ArgumentException below. Url
            // is checked only for null, while the other three values must also be non-empty.
            _settings = JsonConvert.DeserializeObject<SimplicateSettings>(JsonDatasourceSettings);
            if (_settings == null)
            {
                throw new ArgumentException("Invalid Simplicate settings.");
            }
            if (_settings.Url == null)
            {
                throw new ArgumentNullException("Url");
            }
            // Only presence is checked here. A name that matches no endpoint fails later in
            // GetApiRequest.
            if (string.IsNullOrEmpty(_settings.Endpoint))
            {
                throw new ArgumentNullException("Endpoint");
            }
            if (string.IsNullOrEmpty(_settings.ApiKey))
            {
                throw new ArgumentNullException("ApiKey");
            }
            if (string.IsNullOrEmpty(_settings.ApiSecret))
            {
                throw new ArgumentNullException("ApiSecret");
            }
            // Performs a real GET, and WebRequest.GetResponse throws on an error status, so a
            // rejected key or secret aborts initialization before anything is returned.
            TestConnection(_settings.Url, _settings.ApiKey, _settings.ApiSecret);

            // Returns the settings re-serialized from the typed object, so only Url, ApiKey,
            // ApiSecret and Endpoint survive from the input JSON.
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
            // Resets the base buffer and sets the offset back to 0. This undoes the pages already
            // consumed by field creation, so reading starts at the first record.
            InitializeSimplicate(_settings, GetApiRequest(_settings.Endpoint));
        }
        protected override int DatasourceGetTotalRecords()
        {
            // -1 reports the record count as unknown, because pages are fetched lazily and the API
            // total is not read.
            return -1;
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            var data = ReadNextDataFromSimplicate(Portion);
            // The base sets this flag only after its last buffered record has been handed out
            // following the final page.
            FinishedReading = FinishedReadingEndpoint;
            return data;
        }
        protected override void DatasourceFinalize()
        {
        }

        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            // Re-initializes the paging state. A request for 1000 records downloads up to ten
            // pages of 100, or fewer when a short page ends the endpoint.
            InitializeSimplicate(_settings, GetApiRequest(_settings.Endpoint));
            var records = ReadNextDataFromSimplicate(1000);
            return createDatasourceFieldsforData(records);
        }

        /// <summary>
        /// Field names come only from the first record's properties, so a property missing from
        /// that record gets no field. Example: a first record {"id":…, "phone":…, "name":…} gives
        /// "id" and "name" as Custom, and "phone" as PhoneNumber.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFieldsforData(IEnumerable<object> Data)
        {
            if (Data == null) throw new ArgumentNullException("Data");

            var DatasourceFields = new List<DatasourceField>();

            // An endpoint with no records gives no fields.
            var data = Data.FirstOrDefault();

            if (data != null)
            {
                // Converts the sampled token into a JObject so its top-level properties can be
                // enumerated.
                var jObject = JObject.FromObject(data);

                foreach (var jp in jObject.Properties())
                {
                    var df = new DatasourceField
                    {
                        Identifier = jp.Name,
                        FieldLabel = jp.Name,
                        FieldType = DatasourceFieldType.Custom
                    };
                    // Check if property contains phonenumber
                    if (propertyIsPhoneNumber(jp.Name, Data))
                    {
                        df.FieldType = DatasourceFieldType.PhoneNumber;
                    }

                    DatasourceFields.Add(df);
                }
            }

            return DatasourceFields;
        }
        /// <summary>
        /// Exclusion substrings are tested before inclusion substrings, and Contains is
        /// case-sensitive. Example: "person_id" gives false, "work_phone" gives true, and "Phone"
        /// matches neither list, so it falls through to the content check.
        /// </summary>
        private bool propertyIsPhoneNumber(string Property, IEnumerable<object> TestData)
        {
            try
            {
                if (TestData == null)
                    return false;

                // Exclude some fieldnames
                if (Property.Contains("id") || Property.Contains("code") || Property.Contains("date") || Property.Contains("datum"))
                {
                    fireLog(DatasourceLogLevel.Debug, string.Format("Asumed property contains an id or code."));
                    return false;
                }
                // Asume some fieldnames contains the phone
                if (Property.Contains("phone") || Property.Contains("fax") || Property.Contains("mobile") || Property.Contains("telefoon"))
                {
                    fireLog(DatasourceLogLevel.Debug, string.Format("Asumed property contains a phonenumber."));
                    return true;
                }
                else
                {
                    // Check if property contains a phonenumber
                    fireLog(DatasourceLogLevel.Debug, string.Format("Check if property contains a phonenumber."));
                    // Only names that match neither list reach the sample-based check. Any
                    // exception in this method is logged at Debug level and the result is false.
                    return PropertyContainsPhoneNumbers(Property, TestData);
                }
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Debug, string.Format("Exception while checking if property contains a phonenumber. message={0}", ex.Message));
            }
            return false;
        }
        private string GetApiRequest(string EndpointName)
        {
            // string.Equals is ordinal and case-sensitive. First throws InvalidOperationException
            // when no endpoint has that name.
            return Endpoints.First(ep => ep.Name.Equals(EndpointName)).ApiRequest;
        }


    }
}
