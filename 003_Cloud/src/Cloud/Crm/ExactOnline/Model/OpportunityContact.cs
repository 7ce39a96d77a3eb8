/*
 * Plain property bag with no logic: three Guid fields (Account, Contact, ID) and string fields for
 * names, phone, mobile and fax numbers, and notes.
 */
using System;

namespace Cloud.Crm.ExactOnline.Model
{
    public class OpportunityContact
    {
        public Guid Account { get; set; }
        public string AccountName { get; set; }
        public string BusinessFax { get; set; }
        public string BusinessMobile { get; set; }
        public string BusinessPhone { get; set; }
        public Guid Contact { get; set; }
        public string FullName { get; set; }
        public Guid ID { get; set; }
        public string Mobile { get; set; }
        public string Notes { get; set; }
        public string Phone { get; set; }
    }
}
