/*
 * A string-typed shape of one contact, in which id, phone and name match the JSON keys the contact
 * records are read by.
 */
namespace BravaLor.Datasources.ActiveCampaign.RUS2015.API
{
    public class Contact
    {
        public string id { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string name { get; set; }
    }
}
