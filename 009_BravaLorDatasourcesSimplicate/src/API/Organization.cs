/*
 * Holds an organization's name, phone, id and simplicate_url as settable strings.
 */
namespace BravaLor.Datasources.Simplicate.API
{
    public class Organization
    {
        public string name { get; set; }
        public string phone { get; set; }
        public string id { get; set; }
        public string simplicate_url { get; set; }
    }
}
