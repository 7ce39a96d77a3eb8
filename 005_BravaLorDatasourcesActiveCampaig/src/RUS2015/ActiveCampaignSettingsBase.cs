/*
 * Connection settings; ApiUrl falls back to AccountUrl when omitted, and ApiKey goes into every
 * request query.
 */
namespace BravaLor.Datasources.ActiveCampaign.RUS2015
{
    public class ActiveCampaignSettingsBase
    {
        public string AccountUrl { get; set; }
        public string ApiUrl { get; set; }
        public string ApiKey { get; set; }
    }
}
