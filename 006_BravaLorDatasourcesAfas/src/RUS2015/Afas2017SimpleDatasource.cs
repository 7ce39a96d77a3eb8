using BravaLor.Datasources.Afas.RUS2015.Support;
using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.Afas.RUS2015
{
    /// <summary>
    /// Reads a CTI export connector and maps each row to phone records. DatasourceInitialize must
    /// run first to set settings and the connector.
    /// </summary>
    class Afas2017SimpleDatasource : SimpleEndpointConnectorDatasourceBase
    {
        Afas2017SimpleSettings settings;
        /// <summary>
        /// Running total of rows passed to ProcessEndpointData, reported as progress.
        /// </summary>
        int progress;

        /// <summary>
        /// Fixed list matching the AfasSimplePhoneRecord properties, independent of the connector's
        /// own columns.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            // Return only the fields usable for this datasource. Modify if needed.
            return new List<DatasourceField>()
            {
                new DatasourceField() { Identifier = "Identifier" , FieldLabel="Identifier", FieldType= DatasourceFieldType.Custom },
                new DatasourceField() { Identifier = "DisplayName" , FieldLabel="DisplayName", FieldType= DatasourceFieldType.Name },
                new DatasourceField() { Identifier = "PhoneNumber" , FieldLabel="PhoneNumber", FieldType= DatasourceFieldType.PhoneNumber },
                new DatasourceField() { Identifier = "PhoneLabel" , FieldLabel="PhoneLabel", FieldType= DatasourceFieldType.Custom },
                new DatasourceField() { Identifier = "Type" , FieldLabel="Type", FieldType= DatasourceFieldType.Custom },
                new DatasourceField() { Identifier = "PopUpUri" , FieldLabel="PopUpUri", FieldType= DatasourceFieldType.Custom }
            };
        }

        /// <summary>
        /// Only the connectors resource is handled; other values return a message string rather
        /// than throwing. Endpoints are listed using the settings of the request.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Determine resource
            var resourceType = JsonConvert.DeserializeObject<AfasGetInfoBase>(JsonDatasourceGetInfoRequest).Resource;
            switch (resourceType)
            {
                case AfasGetInfoResource.Connectors:

                    // Retrieve connector settings from the request
                    var connectorSettings = JsonConvert.DeserializeObject<AfasGetInfoConnectors>(JsonDatasourceGetInfoRequest).Settings;

                    // Set endpoint connector (list of endpoints or endpoint is the same to this datasource)
                    InitializeConnector(new AfasEndpointConnector(connectorSettings));

                    // provide all connectors as endpoints
                    return Endpoints();
            }
            return "Unknown GetInfo request.";
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings)
        {
            // Validate settings and deserialize to settings object for quick access
            this.settings = JsonConvert.DeserializeObject<Afas2017SimpleSettings>(JsonDatasourceSettings);
            if (settings == null)
                throw new ArgumentNullException("AfasOnlineSimpleSettings");


            if (string.IsNullOrEmpty(settings.ProfitServicesUrl))
            {
                if (!string.IsNullOrEmpty(settings.ParticipantNumber))
                    settings.ProfitServicesUrl = string.Format("https://{0}.afasonlineconnector.nl/profitrestservices/", settings.ParticipantNumber);
                else
                    throw new ArgumentException("Please provide the AFAS Online ParticipantNumber or an AFAS ProfitServices (REST) Url");
            }

            if (string.IsNullOrEmpty(settings.InSiteUrl))
            {
                if (!string.IsNullOrEmpty(settings.ParticipantNumber))
                    settings.InSiteUrl = string.Format("https://{0}.afasinsite.nl/", settings.ParticipantNumber);
                else
                    throw new ArgumentException("Please provide the AFAS Online ParticipantNumber or an AFAS Profit InSite Url");
            }

            // Set endpoint connector (list of endpoints or endpoint is the same to this datasource)
            InitializeConnector(new AfasEndpointConnector(this.settings));

            // Returns the settings including any URLs derived above.
            return JsonConvert.SerializeObject(settings);
        }

        /// <summary>
        /// Process data to correct datastructure. Data provided as chunks with matching datafields.
        /// </summary>
        /// <param name="Data">Data provided using the endpoint and its datafields.</param>
        /// <returns>Return CTI Action objects</returns>
        protected override IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint)
        {
            // Endpoint must be an AfasAppConnectorEndpoint, or the progress call fails on null.
            var endpoint = Endpoint as AfasAppConnectorEndpoint;

            progress += Data.Count();
            fireProgressInfo(endpoint.ConnectorId, progress);

            try
            {
                // Mapping errors are wrapped with the connector id and keep the original as inner
                // exception.
                return CTIExportData.ProcessData(Data, settings.InSiteUrl);
            }
            catch (Exception ioex)
            {
                throw new InvalidOperationException(string.Format("Cannot map data. Please use the provided CTI_Export GetConnector with AppConnector \"{0}\"", endpoint.ConnectorId), ioex);
            }
        }
    }
}
