namespace BravaLor.Datasources.Simplicate.RUS2015
{
    /// <summary>
    /// Pairs an endpoint's display name with its API request path.
    /// </summary>
    public class SimplicateEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }
}
