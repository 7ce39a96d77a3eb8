/*
 * Settings for the simple datasource; adds nothing to the base API key.
 */
namespace BravaLor.Datasources.PipelineDeals.RUS2015
{
    public class PipelineDealsSimpleSettings : PipelineDealsSettingsBase
    {
    }
}
