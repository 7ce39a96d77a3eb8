/*
 * Wrapper whose d object holds a list of Contact and a __next string.
 */
using System.Collections.Generic;

namespace Cloud.Crm.ExactOnline.Model
{
    public class Contacts
    {
        public Data d { get; set; }

        public class Data {
            public List<Contact> results { get; set; }
            public string __next { get; set; }
        }
    }
}
