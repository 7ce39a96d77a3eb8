using System;

namespace Cloud.Crm.ExactOnline.Model
{
    /// <summary>
    /// Account holds the account's ID as a Guid, with AccountName alongside it. A value that is not
    /// a Guid fails deserialization.
    /// </summary>
    public class Contact
    {
        public Guid Account { get; set; }
        public string AccountName { get; set; }
        public string BusinessFax { get; set; }
        public string BusinessMobile { get; set; }
        public string BusinessPhone { get; set; }

        public string FullName { get; set; }                           // Property FullName of type String
        public Guid ID { get; set; }                           // Property ID of type Guid
        public string Mobile { get; set; }                           // Property Mobile of type String
        public string Notes { get; set; }                           // Property Notes of type String
        public string Phone { get; set; }                           // Property Phone of type String
    }
}
