/*
 * Account record fields that Json.NET fills by matching JSON property names.
 */
using System;

namespace Cloud.Crm.ExactOnline.Model
{
    public class Account
    {

        public string Fax{get;set;}
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
    }



}
