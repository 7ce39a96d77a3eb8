/*
 * Reads one phone-number XML element into a label, taken from its location child, and the number
 * itself.
 */
using System.Xml.Linq;
using BravaLor.Datasources.Highrise.Endpoints;

namespace BravaLor.Datasources.Highrise.Entities
{
    public class PhoneNumber
    {
        public string Label { get; set; }
        public string Number { get; set; }

        public PhoneNumber(XContainer phonenumber)
        {
            Label = HighriseApiEndpoint.GetElementValue(phonenumber, "location");
            Number = HighriseApiEndpoint.GetElementValue(phonenumber, "number");
        }
    }
}
