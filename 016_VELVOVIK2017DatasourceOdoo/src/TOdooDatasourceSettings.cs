/*
 * Holds the connection settings that InitializeDatasource deserialises from JSON.
 */
namespace VELVOVIK2017DatasourceOdoo
{
    public class TOdooDatasourceSettings
    {
        public string url { get; set; }
        public string database { get; set; }
        public string user { get; set; }
        public string password { get; set; }
    }
}
