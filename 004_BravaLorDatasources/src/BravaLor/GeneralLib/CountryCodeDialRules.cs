using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaLor.GeneralLib
{
    /// <summary>
    /// The countries' calling codes with their international and long distance dialling rules, read once
    /// from the table CountryCodeDialRules.txt that ships inside this assembly.
    /// </summary>
    public static class CountryCodeDialRules
    {
        public class CountryDialRulesRecord
        {
            /// <summary>The country calling code, digits only (e.g. "49").</summary>
            public string CountryCode = "";
            public string Name = "";
            /// <summary>Dialling rule of a call abroad, e.g. "00EFG".</summary>
            public string InternationalRule = "";
            /// <summary>Dialling rule of a national long distance call, e.g. "0FG".</summary>
            public string LongDistanceRule = "";
            /// <summary>The ISO 3166 region code of the country, e.g. "DE".</summary>
            internal string Region = "";
        }

        private static readonly Lazy<List<CountryDialRulesRecord>> records = new Lazy<List<CountryDialRulesRecord>>(ReadTable);

        private static List<CountryDialRulesRecord> ReadTable()
        {
            List<CountryDialRulesRecord> result = new List<CountryDialRulesRecord>();
            using (Stream stream = typeof(CountryCodeDialRules).Assembly.GetManifestResourceStream("BravaLor.GeneralLib.CountryCodeDialRules.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(';');
                    if (line.StartsWith("#") || (parts.Length < 5))
                    {
                        continue;
                    }
                    result.Add(new CountryDialRulesRecord() { Region = parts[0], CountryCode = parts[1], Name = parts[2], InternationalRule = parts[3], LongDistanceRule = parts[4] });
                }
            }
            return result;
        }

        /// <summary>
        /// The rules of the country with this calling code, given as "49", "+49" or "0049" (the first of the table
        /// where several countries share it); an empty record when there is none.
        /// </summary>
        public static CountryDialRulesRecord GetCountryDialRules(string countryCode)
        {
            string code = new string(countryCode.Where(Char.IsDigit).ToArray()).TrimStart('0');
            return records.Value.FirstOrDefault(r => r.CountryCode == code) ?? new CountryDialRulesRecord();
        }

        /// <summary>
        /// The rules of the country whose calling code starts the number ("+4989..." gives Germany); the longest
        /// code that matches wins, so "+3545..." is Iceland (354) and not any shorter code. An empty record when
        /// no code matches.
        /// </summary>
        public static CountryDialRulesRecord GetCountryDialRulesFromDestinationNumber(string destinationNumber)
        {
            string digits = new string(destinationNumber.Where(Char.IsDigit).ToArray());
            CountryDialRulesRecord result = new CountryDialRulesRecord();
            foreach (CountryDialRulesRecord r in records.Value)
            {
                if (digits.StartsWith(r.CountryCode) && (r.CountryCode.Length > result.CountryCode.Length))
                {
                    result = r;
                }
            }
            return result;
        }

        /// <summary>
        /// The digits that a rule dials before the country code, area code and number (E, F, G), leaving out
        /// waits: "00EFG" gives "00", "8W10EFG" gives "810", "0FG" gives "0" and "FG" gives "".
        /// </summary>
        public static string GetRuleDigits(string rule)
        {
            string result = "";
            foreach (char c in rule ?? "")
            {
                if ((c == 'E') || (c == 'F') || (c == 'G'))
                {
                    break;
                }
                if (Char.IsDigit(c))
                {
                    result += c;
                }
            }
            return result;
        }

        /// <summary>
        /// The rules of the country with this ISO 3166 region code; an empty record when there is none.
        /// </summary>
        internal static CountryDialRulesRecord GetCountryDialRulesFromRegion(string region)
        {
            return records.Value.FirstOrDefault(r => String.Equals(r.Region, region, StringComparison.OrdinalIgnoreCase)) ?? new CountryDialRulesRecord();
        }
    }
}
