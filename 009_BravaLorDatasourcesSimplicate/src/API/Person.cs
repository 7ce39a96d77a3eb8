/*
 * Holds a person's ids, name parts, work phone, work mobile and simplicate_url as settable
 * strings, with family_name_prefix kept apart from family_name.
 */
namespace BravaLor.Datasources.Simplicate.API
{
    public class Person
    {
        public string person_id { get; set; }
        public string first_name { get; set; }
        public string family_name_prefix { get; set; }
        public string family_name { get; set; }
        public string work_phone { get; set; }
        public string work_mobile { get; set; }
        public string id { get; set; }
        public string simplicate_url { get; set; }
    }
}
