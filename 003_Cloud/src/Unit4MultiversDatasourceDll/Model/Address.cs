/*
 * Plain Unit4 Multivers address record with an id, type, name, street lines, zip code, city, full
 * address text and contact details; every property is public get/set with no validation.
 */
namespace Unit4MultiversDatasourceDll.Model
{
    public class Address
    {
        public int AddressId { get; set; }
        /// <summary>
        /// Apart from the int AddressId, the identifiers here, including type, country and
        /// language, are strings.
        /// </summary>
        public string AddressTypeId { get; set; }

        public string Name { get; set; }

        public string Street1 { get; set; }

        public string Street2 { get; set; }

        public string ZipCode { get; set; }

        public string City { get; set; }

        public string FullAddress { get; set; }

        public string ContactPerson { get; set; }

        public string Telephone { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }

        public string CountryId { get; set; }

        public string LanguageId { get; set; }
    }
}
