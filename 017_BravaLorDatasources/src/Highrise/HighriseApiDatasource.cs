/*
 * Combines the people and company endpoints into one datasource that yields phone-number record
 * sets of a requested size. Settings arrive as JSON and are parsed into a Uri and Token, from
 * which both endpoints are built once and kept for the datasource's life. Each record-set request
 * drains people first and moves on to companies only after people run out. Endpoint logs are
 * forwarded to the datasource's own log handler. Connection testing uses a separate test endpoint
 * built for each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Collections;

using BravaLor.Datasources;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Highrise.Endpoints;
using BravaLor.Datasources.Support;

using Newtonsoft.Json;

namespace BravaLor.Datasources.Highrise
{
    /// <summary>
    /// Shape of the JSON settings, e.g. {"Uri":"...","Token":"..."}, as produced by the COM
    /// wrapper's SetSettings.
    /// </summary>
    public class HighriseApiSettings
    {
        public string Uri { get; set; }
        public string Token { get; set; }
    }



    public class HighriseApiDatasource : Datasource
    {
        private HighriseApiSettings highriseApiSettings;

        private HighriseApiPersonEndpoint _people;
        private HighriseApiCompanyEndpoint _companies;

        /// <summary>
        /// Becomes false once both endpoints report no more data.
        /// </summary>
        private bool _hasNext = true;
        private List<NumberReplicationDataRecord> _unprocessedRecords = new List<NumberReplicationDataRecord>();

        public HighriseApiDatasource(string JsonSettings)
            : base(JsonSettings)
        {
            // Both endpoints share the Uri and Token read here and keep their paging state across
            // calls.
            highriseApiSettings = JsonConvert.DeserializeObject<HighriseApiSettings>(JsonSettings);
            _people = new HighriseApiPersonEndpoint(highriseApiSettings.Uri, highriseApiSettings.Token);
            _companies = new HighriseApiCompanyEndpoint(highriseApiSettings.Uri, highriseApiSettings.Token);
            // Both endpoints report through the same handler, so their log lines arrive in one
            // stream.
            _people.OnLog += new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
            _companies.OnLog += new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
        }

        protected override void testDatasource()
        {
            try
            {
                fireLog(LogLevel.Debug, "Test HighriseApi, Uri=" + highriseApiSettings.Uri);

                // A fresh test endpoint inherits the current LogLevel and forwards its log to the
                // same handler.
                var endpoint = new HighriseApiTestEndpoint(highriseApiSettings.Uri, highriseApiSettings.Token);
                endpoint.LogLevel = this.LogLevel;
                endpoint.OnLog += new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
                endpoint.Test();
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (DatasourceEndpointException datasourceEndpointEx)
            {
                throw new DatasourceException("DatasourceEndpointException: \"" + datasourceEndpointEx.Message + "\"", datasourceEndpointEx);
            }
            catch (Exception ex)
            {
                fireLog(LogLevel.Error, "Exception while executing testDatasource(): \"" + ex.Message + "\"");
                throw new DatasourceException("Exception: \"" + ex.Message + "\"", ex);
            }
        }

        /// <summary>
        /// Fills one set of up to Portion records, people before companies. Example: Portion 100,
        /// people yield 40 and are exhausted, so companies are asked for the remaining 60.
        /// </summary>
        protected override NumberReplicationDataRecordSet getNextNumberReplicationDataRecordSet(int Portion)
        {
            fireLog(LogLevel.Debug, "getNextNumberReplicationDataRecordSet() Portion:" + Portion);

            NumberReplicationDataRecordSet result = new NumberReplicationDataRecordSet();

            try
            {
                // Log levels are copied on every call so that changes to the datasource's level
                // reach the endpoints.
                _people.LogLevel = this.LogLevel;
                _companies.LogLevel = this.LogLevel;
                bool isFull = false;

                // An endpoint returns fewer records than asked only when its feed and buffer are
                // both empty, which also makes its HasNext false, so this loop and the next one
                // end.
                while (_people.HasNext)
                {
                    // Requests only the shortfall, so the set never grows beyond Portion.
                    IEnumerable<NumberReplicationDataRecord> portion = _people.GetNextNumberReplicationData(Portion - result.Records.Count());
                    result.Records.AddRange(portion);
                    // With Portion 0 the first empty reply already matches, so isFull is set and
                    // companies are skipped.
                    if (result.Records.Count() == Portion)
                    {
                        isFull = true;
                    }
                    if (isFull)
                    {
                        break;
                    }
                }

                while (_companies.HasNext && !isFull)
                {
                    IEnumerable<NumberReplicationDataRecord> portion = _companies.GetNextNumberReplicationData(Portion - result.Records.Count());
                    result.Records.AddRange(portion);
                    if (result.Records.Count() == Portion)
                    {
                        isFull = true;
                    }
                    if (isFull)
                    {
                        break;
                    }
                }

                // People running out alone does not end the datasource; companies must be
                // exhausted too.
                if (!_people.HasNext && !_companies.HasNext)
                {
                    _hasNext = false;
                }

            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (DatasourceEndpointException datasourceEndpointEx)
            {
                throw new DatasourceException("DatasourceEndpointException: \"" + datasourceEndpointEx.Message + "\"", datasourceEndpointEx);
            }
            catch (Exception ex)
            {
                fireLog(LogLevel.Error, "Exception while executing getNextNumberReplicationDataRecordSet(): \"" + ex.Message + "\"");
                throw new DatasourceException("Exception: \"" + ex.Message + "\"", ex);
            }
            return result;
        }

        public override bool HasNext
        {
            get { return _hasNext; }
        }
    }

}
