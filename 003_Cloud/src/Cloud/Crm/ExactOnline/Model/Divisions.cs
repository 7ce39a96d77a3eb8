/*
 * Wrapper whose nested d object holds the list of Division results.
 */
using System.Collections.Generic;

namespace Cloud.Crm.ExactOnline.Model
{
    public class Divisions
    {
        public Data d { get; set; }

        public class Data
        {
            public List<Division> results { get; set; }
        }
    }
}
