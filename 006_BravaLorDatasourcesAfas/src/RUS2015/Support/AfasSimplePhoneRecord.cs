/*
 * Turns one exported AFAS row into a record for a single phone field. The constructor copies the
 * chosen phone value along with id, name and contact type. For known contact types it also builds
 * an InSite popup link. CTIExportData builds one record per phone key per row and keeps only those
 * with a phone number.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace BravaLor.Datasources.Afas.RUS2015.Support
{
    // Cti action from simple json
    public class AfasSimplePhoneRecord
    {
        /// <summary>
        /// These are the path and query-key pairs for the popup link. Organisations use the BcId
        /// pair, and the listed person and contact types use CdId.
        /// </summary>
        const string linkOrganizationPath = "organisatie-beknopt-prs";
        const string linkContactPath = "contactpersoon-prs";
        const string linkOrganizationIdentifier = "BcId";
        const string linkContactIdentifier = "CdId";

        /// <summary>
        /// Retrieve the phone number from the known values
        /// </summary>
        /// <param name="Entity"></param>
        /// <param name="PhoneKey"></param>
        /// <param name="Url"></param>
        public AfasSimplePhoneRecord(JToken Entity, string PhoneKey, string Url)
        {
            // The label is the key itself, for example TelWerk, even when the row lacks that field
            // and PhoneNumber stays null.
            PhoneLabel = PhoneKey;

            var tokenPhone = Entity[PhoneKey];
            if (tokenPhone != null)
                PhoneNumber = tokenPhone.ToString();

            // Identifier must be read before the link is built, because it becomes the link's
            // query value.
            var tokenId = Entity["Id"];
            if (tokenId != null)
                Identifier = tokenId.ToString();

            var tokenName = Entity["Naam"];
            if (tokenName != null)
                DisplayName = tokenName.ToString();

            // Without Soort_contact, both Type and PopUpUri stay null.
            var tokenType = Entity["Soort_contact"];
            if (tokenType != null)
            {
                Type = tokenType.ToString();

                var linkPath = string.Empty;
                var linkIdentifier = string.Empty;
                // Type values not listed here leave linkPath empty, so no link is made.
                switch (tokenType.ToString())
                {
                    case "Afdeling bij organisatie":
                        // person on department
                        linkPath = linkContactPath;
                        linkIdentifier = linkContactIdentifier;
                        break;
                    case "Afleveradres":
                        // outside company address / contact?
                        linkPath = linkContactPath;
                        linkIdentifier = linkContactIdentifier;
                        break;
                    case "Organisatie":
                        // company
                        linkPath = linkOrganizationPath;
                        linkIdentifier = linkOrganizationIdentifier;
                        break;
                    case "Persoon":
                        // outside person
                        linkPath = linkContactPath;
                        linkIdentifier = linkContactIdentifier;
                        break;
                    case "Persoon bij organisatie":
                        // a person who works for a company
                        // person on organization
                        linkPath = linkContactPath;
                        linkIdentifier = linkContactIdentifier;
                        break;
                }

                if (!string.IsNullOrEmpty(linkPath))
                {
                    // create in-site popup link
                    var uriBuilder = new UriBuilder(Url);
                    uriBuilder.Scheme = "https";
                    uriBuilder.Port = 443;
                    uriBuilder.Path += linkPath;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    // Existing query parameters of Url are kept, and the id key is added or
                    // replaced.
                    query[linkIdentifier] = Identifier;
                    uriBuilder.Query = query.ToString();
                    PopUpUri = uriBuilder.Uri.ToString();
                }
            }
        }
        /// <summary>
        /// These properties stay null when the row lacks Id, Naam or Soort_contact.
        /// </summary>
        public string Identifier { get; set; }
        public string PhoneLabel { get; set; }
        public string PhoneNumber { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public string PopUpUri { get; set;
        }
    }
}
