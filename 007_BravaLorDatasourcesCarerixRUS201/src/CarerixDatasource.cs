/*
 * Carerix-specific part of the datasource. It builds the authentication header from the settings
 * and registers the endpoint list. It fetches pages through AuthenticationCarerix and maps each
 * downloaded record into phone rows for the base class to hand out. The mapping step uses the base
 * class's current endpoint and appends to its shared filledPhoneRecords buffer, so it only works
 * while a read is in progress.
 */
using BravaLor.Datasources.Carerix.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    /// <summary>
    /// Everything from paging to buffering is inherited; this class only supplies the settings
    /// check, the endpoints, the page fetch and the record mapping.
    /// </summary>
    public class CarerixDatasource : DatasourceBaseCarerix
    {
        private AuthenticationCarerix authenticationCarerix;
        private const string privatePhone = "private phone";
        private const string workPhone = "work phone";
        private const string privateMobile = "private mobile";
        private const string workMobile = "work mobile";

        /// <summary>
        /// The maximum number of records the Carerix datasource will request in a single API request.
        /// </summary>
        private static readonly int requestSizeLimit = 100;

        /// <summary>
        /// The maximum number of records the Carerix datasource will request in a single API request.
        /// </summary>
        public override int RequestSizeLimit => requestSizeLimit;

        /// <summary>
        /// Only the Info resource is answered, with the display names of the registered endpoints.
        /// Any other resource value, including AuthenticationHeader, gets the fallback text.
        /// </summary>
        protected override Object DatasourceGetInfo(String JsonDatasourceGetInfoRequest)
        {
            CarerixGetInfo request = JsonConvert.DeserializeObject<CarerixGetInfo>(JsonDatasourceGetInfoRequest);

            switch (request.Resource)
            {
                case CarerixGetInfoResource.Info:
                    {
                        return Endpoints.Select(e => e.Name).ToArray();
                    }
            }

            return "Unknown GetInfo request.";
        }

        /// <summary>
        /// Receives the same settings object that DatasourceInitialize stores in this.settings.
        /// Writing the header into this.settings therefore also puts it into the JSON that
        /// DatasourceInitialize returns.
        /// </summary>
        protected override CarerixSettings InitSpecificDatasource(CarerixSettings settings)
        {
            if (settings == null) { throw new System.ArgumentNullException("Settings"); }
            // If the header and the system name are already present, the settings are kept as they
            // are. The access token is needed only when the header must be built.
            if (!string.IsNullOrEmpty(this.settings.AuthenticationHeader) & !string.IsNullOrEmpty(this.settings.SystemName)) { return settings; }
            if (!string.IsNullOrEmpty(settings.SystemName) & !string.IsNullOrEmpty(settings.AccessToken))
            {
                authenticationCarerix = new AuthenticationCarerix();
                this.settings.AuthenticationHeader = authenticationCarerix.GetAuthenticationHeader(settings.SystemName, settings.AccessToken);
                return settings;
            }
            throw new System.ArgumentException("Missing AuthorizationHeader or SystemName");
        }

        /// <summary>
        /// Runs from the base constructor, so this list is complete before any read starts. Name is
        /// the label shown in progress messages and in each row's Type, and ApiRequest is the
        /// resource path sent to the API.
        /// </summary>
        protected override void addEndpoints()
        {
            endpoints.Add(new CarerixEndpoint { Name = "Companies", ApiRequest = "CRCompany" });
        }

        /// <summary>
        /// Each page gets its own AuthenticationCarerix instance. The resource, start offset and
        /// page size come from GetDataPortion.
        /// </summary>
        protected override JToken GetApiData(string endPointApiRequest, int startIndex, int maxResultsDatasourceSpecific, string authenticationHeader)
        {
            authenticationCarerix = new AuthenticationCarerix();
            return authenticationCarerix.GetApiDataBuilder(endPointApiRequest, startIndex, maxResultsDatasourceSpecific, authenticationHeader);
        }

        /// <summary>
        /// Each record produces zero to four rows, one for each phone field whose value is a JSON
        /// string. Fields that are missing, or that were empty XML elements and converted to null,
        /// are skipped. For example, a company with phoneNumber and mobileNumber set gives two rows
        /// labelled "private phone" and "private mobile". The case is chosen by the current
        /// endpoint's Name, and a name that no case lists adds nothing. The returned list is the
        /// shared buffer itself, not just the new rows.
        /// </summary>
        protected override List<PhoneRecords> FillPhoneRecords(IEnumerable<JToken> phoneRecordData)
        {
            // Custom PhoneRecords mapping and return
            switch (endpointEnumerator.Current.Name)
            {
                case "Contacts":
                    {
                        foreach (var n in phoneRecordData)
                        {
                            var phoneNumber = n["phoneNumber"];
                            var phoneNumberBusiness = n["phoneNumberBusiness"];
                            var mobileNumber = n["mobileNumber"];
                            var mobileNumberBusiness = n["mobileNumberBusiness"];

                            if (phoneNumber != null && phoneNumber.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, phoneNumber, privatePhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (phoneNumberBusiness != null && phoneNumberBusiness.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, phoneNumberBusiness, workPhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (mobileNumber != null && mobileNumber.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, mobileNumber, privateMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (mobileNumberBusiness != null && mobileNumberBusiness.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, mobileNumberBusiness, workMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                        }
                    }; break;
                case "Employees":
                    {
                        foreach (var n in phoneRecordData)
                        {
                            var phoneNumber = n["phoneNumber"];
                            var phoneNumberBusiness = n["phoneNumberBusiness"];
                            var mobileNumber = n["mobileNumber"];
                            var mobileNumberBusiness = n["mobileNumberBusiness"];

                            if (phoneNumber != null && phoneNumber.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, phoneNumber, privatePhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (phoneNumberBusiness != null && phoneNumberBusiness.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, phoneNumberBusiness, workPhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (mobileNumber != null && mobileNumber.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, mobileNumber, privateMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (mobileNumberBusiness != null && mobileNumberBusiness.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, mobileNumberBusiness, workMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                        }
                    }; break;
                case "Companies":
                    {
                        foreach (var n in phoneRecordData)
                        {
                            var phoneNumber = n["phoneNumber"];
                            var phoneNumberBusiness = n["phoneNumberBusiness"];
                            var mobileNumber = n["mobileNumber"];
                            var mobileNumberBusiness = n["mobileNumberBusiness"];

                            if (phoneNumber != null && phoneNumber.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, phoneNumber, privatePhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (phoneNumberBusiness != null && phoneNumberBusiness.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, phoneNumberBusiness, workPhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (mobileNumber != null && mobileNumber.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, mobileNumber, privateMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                            if (mobileNumberBusiness != null && mobileNumberBusiness.Type == JTokenType.String) { this.filledPhoneRecords.Add(new FillSpecificPhoneRecord(n, mobileNumberBusiness, workMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest)); }
                        }
                    }; break;
            }
            return filledPhoneRecords;
        }

        /// <summary>
        /// One output row, built from one downloaded record and one of its phone values.
        /// </summary>
        private class FillSpecificPhoneRecord : PhoneRecords
        {
            public FillSpecificPhoneRecord(JToken contact, JToken phoneNumber, string phoneLabel, string systemName, string endpointName, string endpointApiRequest)
            {
                // The record's id attribute, under the "@" key produced by the XML-to-JSON
                // conversion.
                var Id = contact["@id"];
                // Json.NET converts the label string to a JToken implicitly; it is read back as a
                // string below.
                JToken PhLable = phoneLabel;
                var FirstName = contact["firstName"];
                var LastName = contact["lastName"];
                var Name = contact["name"];

                if (Id != null) { Identifier = Id.Value<string>(); }
                if (phoneNumber != null) { PhoneNumber = phoneNumber.Value<string>(); }
                if (PhLable != null) { PhoneLabel = PhLable.Value<string>(); }

                if (Id != null && endpointApiRequest != null)
                {
                    if (endpointApiRequest == "CRUser") { PopUrl = "https://" + systemName + ".carerix.net/#" + endpointApiRequest + ".contact/" + Identifier; }
                    else { PopUrl = "https://" + systemName + ".carerix.net/#" + endpointApiRequest + "/" + Identifier; }
                }


                // Company rows are requested with "name" instead of first and last name.
                if (FirstName != null && LastName != null) { DisplayName = FirstName.Value<string>() + " " + LastName.Value<string>(); }
                else if (LastName != null) { DisplayName += LastName.Value<string>(); }
                else if (FirstName != null) { DisplayName += FirstName.Value<string>(); }
                else if (Name != null) { DisplayName = Name.Value<string>(); }

                // Type holds the endpoint's display name, such as "Companies", not the API
                // resource name.
                Type = endpointName;
            }
        }
    }
}
