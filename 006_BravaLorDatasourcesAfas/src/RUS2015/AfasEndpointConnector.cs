using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using BravaLor.Datasources.Afas.RUS2015.Support;

namespace BravaLor.Datasources.Afas.RUS2015
{
    /// <summary>
    /// Provide connection to Endpoint based on settings
    /// </summary>
    class AfasEndpointConnector : EndpointConnectorBase
    {
        AfasAppConnectorApi api;
        AfasAppConnectorApiSettings settings;

        /// <summary>
        /// Create settings based on supplied Datasource Settings object
        /// </summary>
        /// <param name="Settings"></param>
        public AfasEndpointConnector(AfasAppConnectorApiSettings Settings)
        {
            settings = Settings;
            // Creating the API validates the settings, so this constructor throws on a missing URL
            // or token. The paging state lives as long as this connector.
            api = new AfasAppConnectorApi(settings);
        }

        /// <summary>
        /// Retrieve Endpoints based on settings
        /// </summary>
        /// <returns>An Object which serializes to an JSON object to extract the WHAT from settings combination</returns>
        public override IEnumerable<object> Endpoints()
        {
            return api.Endpoints();
        }

        /// <summary>
        /// Select the AppConnector of the endpoint to read data from.
        /// </summary>
        /// <param name="Endpoint"></param>
        public override void InitializeEndpoint(object Endpoint)
        {
            // Endpoint must be an AfasAppConnectorEndpoint as returned by Endpoints. Selecting one
            // restarts paging at the first row.
            var appConnector = Endpoint as AfasAppConnectorEndpoint;
            api.SetConnector(appConnector.ConnectorId);
        }

        /// <summary>
        /// Return if no more recods can be read with ReadNextDataFromEndpoint
        /// </summary>
        /// <returns>True if datasource provided all data</returns>
        public override bool IsFinishedReadingEndpoint()
        {
            // Stays false until SetConnector has run and a read has drained all downloaded rows.
            return api.IsFinishedReading();
        }

        /// <summary>
        /// The Portion parameter is used as read buffer size. ReadNextEndpointData does not have to stick to that size. Only call when IsFinishedReadingEndpoint is false
        /// </summary>
        /// <param name="Portion">Preferred Number of records to return.</param>
        /// <returns>Collection of json objects. Property names/json tokens are expected to match the datafield list</returns>
        public override IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            // download all data
            return api.ReadNextDataFromConnector(Portion);
        }
    }
}
