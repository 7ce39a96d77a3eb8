/*
 * Joins two Teamleader endpoints, contacts and companies, into one datasource that fills each
 * requested portion from contacts until they run out and then from companies. Both endpoints share
 * the settings parsed from the JSON string and report their logs through datasourceEndpointOnLog.
 * Not-authorized errors pass through unchanged. Endpoint errors and any other exception are
 * rethrown as DatasourceException, and only the latter are logged here.
 */
using System;
using System.Linq;

using BravaLor.Datasources;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Support;

using Newtonsoft.Json;

namespace BravaLor.Datasources.Teamleader
{
    /// <summary>
    /// Settings deserialized from the JSON string: the API group and its secret of Teamleader's API v1.
    /// </summary>
    public class TeamleaderSettings
    {
        public string ApiGroup { get; set; }
        public string ApiSecret { get; set; }
    }

    /// <summary>
    /// Serves contacts first, then companies, as one stream of phone records split into portions.
    /// </summary>
    public class TeamleaderDatasource : Datasource
    {
        private TeamleaderSettings teamleaderSettings;

        /// <summary>
        /// Each endpoint keeps its own page number and record buffer, so the two are drained
        /// independently.
        /// </summary>
        private TeamleaderEndpoint _contacts;
        private TeamleaderEndpoint _companies;

        public TeamleaderDatasource(string JsonSettings)
            : base(JsonSettings)
        {
            teamleaderSettings = JsonConvert.DeserializeObject<TeamleaderSettings>(JsonSettings);
            _contacts = new TeamleaderContactEndpoint(teamleaderSettings);
            _companies = new TeamleaderCompanyEndpoint(teamleaderSettings);
            _contacts.OnLog += new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
            _companies.OnLog += new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
        }

        protected override void testDatasource()
        {
            try
            {
                fireLog(LogLevel.Debug, "Test Teamleader, ApiGroup=" + teamleaderSettings.ApiGroup);
                // The level is copied right before each use, so endpoint debug lines follow the
                // datasource's current level.
                _contacts.LogLevel = this.LogLevel;
                // Only the contacts endpoint is tested, and it asks for a single record.
                _contacts.Test();
            }
            catch (DatasourceNotAuthorizedException)
            {
                // Rethrown as is, so the not-authorized type is not hidden inside a
                // DatasourceException.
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

        protected override NumberReplicationDataRecordSet getNextNumberReplicationDataRecordSet(int Portion)
        {
            fireLog(LogLevel.Debug, "getNextNumberReplicationDataRecordSet() Portion:" + Portion);

            NumberReplicationDataRecordSet result = new NumberReplicationDataRecordSet();
            try
            {
                // Contacts are drained before any company is requested; each call asks only for the room left.
                foreach (TeamleaderEndpoint endpoint in new[] { _contacts, _companies })
                {
                    endpoint.LogLevel = this.LogLevel;
                    // An endpoint returns fewer records than asked only once its server list is
                    // exhausted, so a short answer ends this loop through HasNext. Example: with
                    // Portion 250 and 180 contact records left, contacts yields 180 and companies
                    // is then asked for 70.
                    while (endpoint.HasNext && result.Records.Count() < Portion)
                    {
                        result.Records.AddRange(endpoint.GetNextNumberReplicationData(Portion - result.Records.Count()));
                    }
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
            // A set shorter than Portion means both endpoints are drained.
            return result;
        }

        public override bool HasNext
        {
            // True while either endpoint still has buffered records or unread pages.
            get { return _contacts.HasNext || _companies.HasNext; }
        }
    }
}
