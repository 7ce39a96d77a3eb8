/*
 * Adds the InSite URL that popup links are built on.
 */
namespace BravaLor.Datasources.Afas.RUS2015
{
    public class AfasDatasourceSettingsBase: AfasAppConnectorApiSettings
    {
        public string InSiteUrl { get; set; }
    }
}
