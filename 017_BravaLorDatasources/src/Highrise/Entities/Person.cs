/*
 * Builds a person from one person XML element. The display name is last name, then a comma and the
 * first name when one is present, the type is fixed to "Person", and phone numbers come from
 * contact-data/phone-numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BravaLor.Datasources.Highrise.Endpoints;

namespace BravaLor.Datasources.Highrise.Entities
{
    public class Person
    {
        public string Identifier { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }

        // Telephone numbers
        public IEnumerable<PhoneNumber> PhoneNumbers { get; set; }

        public Person(XContainer person)
        {
            Identifier = HighriseApiEndpoint.GetElementValue(person, "id");
            DisplayName = HighriseApiEndpoint.GetElementValue(person, "last-name");
            string firstname = HighriseApiEndpoint.GetElementValue(person, "first-name");
            if (!string.IsNullOrEmpty(firstname))
            {
                // Example: last-name Berg and first-name Ida give "Berg, Ida"; with no first name
                // only "Berg" remains.
                DisplayName = DisplayName + ", " + firstname;
            }
            Type = "Person";

            // get contact-data
            XContainer contactData = person.Element("contact-data");
            // get phone numbers from contact-data
            XContainer phoneNumbers = contactData.Element("phone-numbers");
            // Lazy: phone numbers are parsed each time the sequence is enumerated.
            PhoneNumbers = from n in phoneNumbers.Descendants("phone-number")
                           select new PhoneNumber(n);
        }
    }
}
