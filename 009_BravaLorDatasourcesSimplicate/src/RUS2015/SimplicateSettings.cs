using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.Simplicate.RUS2015
{
    /// <summary>
    /// Adds the name of the single endpoint to read to the connection settings.
    /// </summary>
    public class SimplicateSettings: SimplicateSettingsBase
    {
        public string Endpoint { get; set; }
    }
}
