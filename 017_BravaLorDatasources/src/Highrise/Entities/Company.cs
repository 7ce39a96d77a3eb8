/*
 * Builds a company from one company XML element: id and name through the shared element reader, a
 * fixed "Company" type, and phone numbers from contact-data/phone-numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BravaLor.Datasources.Highrise.Endpoints;

namespace BravaLor.Datasources.Highrise.Entities
{
    public class Company
    {
        public string Identifier { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }

        // Telephone numbers
        public IEnumerable<PhoneNumber> PhoneNumbers { get; set; }

        /// <summary>
        /// If the contact-data or phone-numbers child is missing, Element returns null and the
        /// following access throws NullReferenceException.
        /// </summary>
        public Company(XContainer company)
        {
            Identifier = HighriseApiEndpoint.GetElementValue(company, "id");
            DisplayName = HighriseApiEndpoint.GetElementValue(company, "name");
            Type = "Company";

            // get contact-data
            XContainer contactData = company.Element("contact-data");
            // get phone numbers from contact-data
            XContainer phoneNumbers = contactData.Element("phone-numbers");
            // A lazy query, so each enumeration creates new PhoneNumber objects from the
            // phone-number elements.
            PhoneNumbers = from n in phoneNumbers.Descendants("phone-number")
                           select new PhoneNumber(n);
        }
    }
}
