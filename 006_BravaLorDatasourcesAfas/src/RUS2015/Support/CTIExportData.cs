using BravaLor.Datasources.Afas.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.Afas.RUS2015.Support
{
    /// <summary>
    /// Class to process standard "CTI Export" connector data to popup records
    /// </summary>
    public static class CTIExportData
    {
        /// <summary>
        /// Provide valid popup records from the supplied Json, while using the content from AppConnector "CTI Export" without adjusting it
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="AfasInSiteUrl"></param>
        /// <returns></returns>
        public static IEnumerable<object> ProcessData(IEnumerable<JToken> Data, string AfasInSiteUrl)
        {
            //[Id][Naam][TelWerk][FaxWerk][ContactTelWerk][ContactFaxWerk][ContactMobWerk][ContactTelPrive][ContactMobPrive][GekOrgPerTelWerk][GekOrgPerFaxWerk][VolledigAdres][Soort_contact][Organisatienaam]
            var ret = new List<object>();
            // Each row yields one record per non-empty phone column, so one contact can appear up
            // to seven times with different labels.
            foreach (var record in Data)
            {
                var cti = new AfasSimplePhoneRecord(record, "TelWerk", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
                cti = new AfasSimplePhoneRecord(record, "FaxWerk", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
                cti = new AfasSimplePhoneRecord(record, "ContactTelWerk", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
                cti = new AfasSimplePhoneRecord(record, "ContactFaxWerk", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
                cti = new AfasSimplePhoneRecord(record, "ContactMobWerk", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
                cti = new AfasSimplePhoneRecord(record, "ContactTelPrive", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
                cti = new AfasSimplePhoneRecord(record, "ContactMobPrive", AfasInSiteUrl);
                if (isValid(cti))
                    ret.Add(cti);
            }
            return ret;
        }

        // A record is valid when it holds a phone number
        private static bool isValid(AfasSimplePhoneRecord record)
        {
            return !string.IsNullOrEmpty(record.PhoneNumber);
        }
    }
}
