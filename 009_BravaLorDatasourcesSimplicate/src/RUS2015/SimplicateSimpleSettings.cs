namespace BravaLor.Datasources.Simplicate.RUS2015
{
    /// <summary>
    /// Adds no members to the base URL, key and secret settings.
    /// </summary>
    public class SimplicateSimpleSettings : SimplicateSettingsBase
    {
    }
}
