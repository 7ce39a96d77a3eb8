/*
 * Holds a country code and an area code as plain strings.
 */
using Newtonsoft.Json;

namespace BravaLor.Datasources.RUS2015.Support
{
    public class NumberSettings
    {
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
    }
}
