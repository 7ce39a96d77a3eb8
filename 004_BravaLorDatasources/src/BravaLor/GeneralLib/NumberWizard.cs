using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.GeneralLib
{
    /// <summary>
    /// This class converts telephone numbers (with some basic knowledge of dialling rules) into a normalized, international format.
    /// </summary>
    public class NumberWizard
    {

        /// <summary>
        /// These fields are set once in the constructor from the caller's country and area. They
        /// are read on every conversion.
        /// </summary>
        private string areaCode;
        private string countryCode;
        private string countryName;
        private string internationalAccessCode;
        private string longDistanceAccessCode;

        /// <summary>
        /// Removes all characters which are not relevant for number interpretation.
        /// Also removes the international access code if the number starts with it
        /// </summary>
        /// <param name="phoneNumber">number to be normalized</param>
        /// <returns>normalized number</returns>
        protected string PreProcessNumber(string phoneNumber)
        {
            char[] pn = phoneNumber.ToCharArray();
            string result = "";
            int i = 0;
            // normalize the string
            // get until first '0..9' or '+'
            for (; (i < pn.Length); i++)
            {
                // Everything before the first digit or '+' is dropped, such as spaces and
                // brackets. After that point only digits survive, so a '+' later in the string is
                // discarded.
                if (Char.IsDigit(pn[i]) || (pn[i] == '+'))
                {
                    result = result + pn[i];
                    // Advance past the character just kept so the second loop does not append a
                    // leading digit twice. A '+' is only ever kept in first position.
                    i++;
                    break;
                }
            }
            // from there keep only the digits '0..9'
            for (; (i < pn.Length); i++)
            {
                if (Char.IsDigit(pn[i]))
                {
                    result = result + pn[i];
                }
            }

            // check for international prefix
            if (result.IndexOf(internationalAccessCode) == 0)
            {
                // For example, with an international access code of "00", the input "0049 89-123"
                // becomes "0049 89123" and then "+4989123".
                result = '+' + result.Remove(0, internationalAccessCode.Length);
            }

            return result;
        }

        protected enum NumberFormat
        {
            International = 0,
            NationalDialableOnly,
            NationalFull,
            NationallShort
        }

        protected struct NumberInfoRecord
        {
            public string CountryCode;
            public NumberWizard.NumberFormat Format;
            public string LongDistanceAccessCode;
            public string NationalNumberPart;
            public string Prefix;
            public bool UseAreaCode;
        }

        /// <summary>
        /// Analyzes a country-formatted number, trying to determine whether it is in international, national full and national short format.
        /// </summary>
        /// <param name="phoneNumber">the number to be analyzed</param>
        /// <param name="info">additional info about conversion</param>
        /// <param name="error">error during conversion</param>
        /// <returns>information about the number</returns>
        protected NumberInfoRecord InterpretNumber(string phoneNumber, ref string info, ref string error)
        {
            NumberInfoRecord result = new NumberInfoRecord();
            // The input can be empty at this point even if the raw string was not, because
            // preprocessing removes everything except digits and a leading '+'.
            if ((phoneNumber == "") || (phoneNumber == "+"))
            {
                error = "Empty phone number";
                return result;
            }
            // check if number includes country code (international format)
            if (phoneNumber.IndexOf('+') == 0)
            {
                result.Format = NumberFormat.International;
                // automatically detect country
                CountryCodeDialRules.CountryDialRulesRecord countryRules = CountryCodeDialRules.GetCountryDialRulesFromDestinationNumber(phoneNumber);
                result.CountryCode = countryRules.CountryCode;
                info = "international format; CountryCode=" + result.CountryCode + " (" + countryRules.Name + ")";
                result.LongDistanceAccessCode = CountryCodeDialRules.GetRuleDigits(countryRules.LongDistanceRule);
                // Skip the '+' and the detected country code digits. The remainder is the national
                // number.
                result.NationalNumberPart = phoneNumber.Substring(result.CountryCode.Length + 1);
                // remove leading trunk prefixes (0), if any
                if (result.NationalNumberPart.IndexOf(result.LongDistanceAccessCode) == 0)
                {
                    result.NationalNumberPart = result.NationalNumberPart.Remove(0, result.LongDistanceAccessCode.Length);
                }
            }
            else
            {
                result.CountryCode = countryCode;
                result.LongDistanceAccessCode = longDistanceAccessCode;

                info = "national format; CountryCode=" + result.CountryCode + " (" + countryName + ")";

                // check if long distance prefix is not specified -> then we cannot decide anything from the number format
                if ((longDistanceAccessCode == "") || (phoneNumber.IndexOf(longDistanceAccessCode) == 0))
                {
                    result.Format = NumberFormat.NationalFull;
                    result.NationalNumberPart = phoneNumber.Substring(longDistanceAccessCode.Length);
                    info = info + ";full number";
                }
                else // short national format
                {
                    result.Format = NumberFormat.NationallShort;
                    result.NationalNumberPart = phoneNumber;
                    // Short numbers are local. The caller's own country and area code are
                    // prepended when formatting. For example, country "49", area "89" and local
                    // "123" give "+4989123".
                    result.UseAreaCode = true;
                    info = info + ";local number";
                }
            }
            return result;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="countryCode">Country code of source phone number</param>
        /// <param name="areaCode">Area code of source phone number</param>
        public NumberWizard(string countryCode, string areaCode)
        {
            // extract countycode as plain number (among others, remove any '+')
            this.countryCode = "";
            foreach (char c in countryCode)
            {
                if (Char.IsDigit(c))
                {
                    // Leading zeros are skipped, so "0049", "+49" and "49" all become "49". Zeros
                    // after the first non-zero digit are kept.
                    if ((c != '0') || (this.countryCode != ""))
                    {
                        this.countryCode += c;
                    }
                }
            }
            // get access codes
            CountryCodeDialRules.CountryDialRulesRecord countryRules = CountryCodeDialRules.GetCountryDialRules(countryCode);
            this.internationalAccessCode = CountryCodeDialRules.GetRuleDigits(countryRules.InternationalRule);
            this.longDistanceAccessCode = CountryCodeDialRules.GetRuleDigits(countryRules.LongDistanceRule);
            this.countryName = countryRules.Name;
            // get area code, but remove long distance prefix if it is included
            if (areaCode.IndexOf(this.longDistanceAccessCode) == 0)
            {
                this.areaCode = areaCode.Remove(0, this.longDistanceAccessCode.Length);
            }
            else
            {
                this.areaCode = areaCode;
            }
        }

        /// <summary>
        /// interpretes a phonenumber and returns it in international format. Additional information and errors/warnings are returned as well.
        /// </summary>
        /// <param name="phoneNumber">Phonenumber to interpret</param>
        /// <param name="info">Additional info about the result</param>
        /// <param name="error">Error or warning while interpreting</param>
        /// <returns>phonenumber in international format</returns>
        public string InternationalFormat(string phoneNumber, out string info, out string error)
        {

            info = "ok";
            error = "";

            // remove junk, special treatment for numbers starting with international access code
            phoneNumber = PreProcessNumber(phoneNumber);

            var phoneNumberInfo = InterpretNumber(phoneNumber, ref info, ref error);
            // Any error reported by the interpretation makes the result an empty string. Callers
            // must check the error text or test for "" rather than expect an exception.
            if (error == "")
            {
                switch (phoneNumberInfo.Format)
                {
                    case NumberFormat.International:
                        return '+' + phoneNumberInfo.CountryCode + phoneNumberInfo.NationalNumberPart;
                    case NumberFormat.NationalDialableOnly:
                        return "";
                    case NumberFormat.NationalFull:
                        return '+' + phoneNumberInfo.CountryCode + phoneNumberInfo.NationalNumberPart;
                    case NumberFormat.NationallShort:
                        if (phoneNumberInfo.UseAreaCode)
                        {
                            // This uses the caller's country code, not the one stored in the
                            // record. In this branch the two come from the same field.
                            return '+' + countryCode + areaCode + phoneNumberInfo.NationalNumberPart;
                        }
                        else // international destination
                        {
                            return '+' + phoneNumberInfo.CountryCode + phoneNumberInfo.NationalNumberPart;
                        }
                    default:
                        return "";
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// This method only returns the correct telephone number without any error messages etc
        /// </summary>
        /// <param name="phoneNumber">Phonenumber to interpret</param>
        /// <returns>phonenumber in international format</returns>
        public string InternationalFormat(string phoneNumber)
        {
            // The info and error texts are discarded, so an empty return value is the only sign of
            // failure.
            string info = "";
            string error = "";
            return InternationalFormat(phoneNumber, out info, out error);
        }

    }
}
