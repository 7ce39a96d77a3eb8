/*
 * Concrete settings type that DatasourceInitialize deserializes from JSON; it adds nothing to its
 * base.
 */
namespace BravaLor.Datasources.ActiveCampaign.RUS2015
{
    class ActiveCampaignSimpleSettings : ActiveCampaignSettingsBase
    {
    }
}
