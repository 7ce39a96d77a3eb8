namespace BravaLor.Datasources.RUS2015.Interface
{
    /// <summary>
    /// What every request names: the integration and reference that its events carry, and the
    /// datasource settings as JSON.
    /// </summary>
    public class DatasourceRequest
    {
        public string IntegrationGuid { get; set; }
        public string Reference { get; set; }
        public string JsonDatasourceSettings { get; set; }
    }
}
