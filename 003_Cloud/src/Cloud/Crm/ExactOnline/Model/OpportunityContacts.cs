/*
 * Wraps a list of OpportunityContact records in the d/results layout for Json.NET mapping.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Cloud.General;

namespace Cloud.Crm.ExactOnline.Model
{
    public class OpportunityContacts
    {
        public class Data
        {
            public List<OpportunityContact> results { get; set; }
        }

        public Data d { get; set; }
    }
}
