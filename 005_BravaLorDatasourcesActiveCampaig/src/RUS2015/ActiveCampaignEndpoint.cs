/*
 * Pairs an endpoint's display name with the api_action value sent when reading it.
 */
namespace BravaLor.Datasources.ActiveCampaign.RUS2015
{
    public class ActiveCampaignEndpoint
    {
        public string Name { get; set; }
        public string ApiAction { get; set; }
    }
}
