/*
 * Flat data holder for one organization, with no logic. It holds identifiers, names, contact
 * details, Coc and VAT fields, and creation and change dates. All values are strings except the
 * integer OrganizationId and the list of Address records. Address data appears both as the
 * Street1, Zipcode, City and CountryId fields and in the Addresses list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unit4MultiversDatasourceDll.Model
{
    public class OrganizationInfo
    {
        public string Database { get; set; }
        public int OrganizationId { get; set; }
        public string CustomerId { get; set; }
        public string SupplierId { get; set; }
        public string ShortName { get; set; }
        public List<Address> Addresses { get; set; }
        public string LanguageId { get; set; }
        public string Homepage { get; set; }
        public string Name { get; set; }
        public string GoogleMapsDirectionsUrl { get; set; }
        public string GoogleMapsUrl { get; set; }
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string Zipcode { get; set; }
        public string City { get; set; }
        public string Telephone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string MobilePhone { get; set; }
        public string CountryId { get; set; }
        public string CocRegistration { get; set; }
        public string CocCity { get; set; }
        /// <summary>
        /// Dates are kept as strings, so parsing them and knowing their format is left to whoever
        /// reads them.
        /// </summary>
        public string CocDate { get; set; }
        public string VatNumber { get; set; }
        public string VatVerificationDate { get; set; }
        public string AccountManagerId { get; set; }
        public string DateCreated { get; set; }
        public string DateChanged { get; set; }
        public string BusinessNumber { get; set; }
    }
}
