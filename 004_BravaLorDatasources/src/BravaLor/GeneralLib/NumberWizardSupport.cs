using System;
using System.Globalization;

namespace BravaLor.GeneralLib
{
    public static class NumberWizardSupport
    {
        /// <summary>
        /// The country calling code of the machine's user (e.g. "49"), from the region of the current culture
        /// through the dial rules table; "" when the culture names no region the table knows.
        /// </summary>
        public static string GetUserCountryCode()
        {
            try
            {
                RegionInfo region = new RegionInfo(CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name);
                return CountryCodeDialRules.GetCountryDialRulesFromRegion(region.TwoLetterISORegionName).CountryCode;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }
}
