/*
 * Holds the Brightpearl connection settings that the datasource reads from its JSON settings
 * string.
 */
namespace QuareBex
{
    public class TBrightpearlDatasourceSettings
    {
        public string AppReference { get; set; }
        public string AppToken { get; set; }
        public string Account { get; set; }
        public string Domain { get; set; }
        public TBrightpearlDatasourceSettings() { }
    }
}
