/*
 * Holds the PipelineDeals API key used in every request.
 */
namespace BravaLor.Datasources.PipelineDeals.RUS2015
{
    public class PipelineDealsSettingsBase
    {
        public string ApiKey { get; set; }
    }
}
