/*
 * Response models: Division holds the fields of one division record, and Accounts wraps a list of
 * Account records in a nested d/results layout that the JSON must match.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Cloud.Crm.ExactOnline.Model
{
    public class Division
    {
        #region " Properties "
        public int BlockingStatus { get; set; }

        public int Code { get; set; }
        public string Country { get; set; }
        public string CountryDescription { get; set; }
        public DateTime Created { get; set; }
        public Guid Creator { get; set; }
        public string Currency { get; set; }
        public string CurrencyDescription { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// HID is 64-bit but Status is only 16-bit, so a larger Status value in the JSON fails to
        /// deserialize.
        /// </summary>
        public long HID { get; set; }
        public bool Main { get; set; }
        public DateTime Modified { get; set; }
        public Guid Modifier { get; set; }
        public DateTime StartDate { get; set; }
        public Int16 Status { get; set; }
        public string TaxOfficeNumber { get; set; }
        public string TaxReferenceNumber { get; set; }
        public string Website { get; set; }
        #endregion
    }

    /// <summary>
    /// Json.NET maps the keys d, results and __next by name, so these lowercase property names must
    /// not be renamed; __next is kept as a plain string.
    /// </summary>
    public class Accounts
    {
        public class Data
        {
            public List<Account> results { get; set; }

            public string __next { get; set; }
        }

        public Data d { get; set; }

    }
}
