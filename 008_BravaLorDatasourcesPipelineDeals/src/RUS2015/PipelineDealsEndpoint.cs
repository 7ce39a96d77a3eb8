/*
 * Pairs an endpoint's display name with its relative API request path.
 */
namespace BravaLor.Datasources.PipelineDeals.RUS2015
{
    public class PipelineDealsEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }
}
