/*
 * Holds paging values count, offset and limit, plus a nocleanup flag and an id.
 */
namespace BravaLor.Datasources.Simplicate.API
{
    public class ApiMetadata
    {
        public int count { get; set; }
        public int offset { get; set; }
        public int limit { get; set; }
        public bool nocleanup { get; set; }
        public string id { get; set; }
    }
}
