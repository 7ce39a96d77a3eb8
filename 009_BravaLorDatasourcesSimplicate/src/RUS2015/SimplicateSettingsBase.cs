
namespace BravaLor.Datasources.Simplicate.RUS2015
{
    /// <summary>
    /// Holds the base URL, API key and API secret used by every request.
    /// </summary>
    public class SimplicateSettingsBase
    {
        public string Url { get; set; }
        public string ApiKey { get; set; }
        public string ApiSecret { get; set; }
    }
}
