/*
 * Exposes contacts from a remote CRM REST API as a datasource with a fixed ten-column row layout.
 * InitializeDatasource must run before any request: it parses the JSON settings, builds the
 * Authorization credential and sets the userkey flag that picks the header scheme. Every GET goes
 * through redtailWebRequest, which logs failures and returns null instead of throwing for web
 * errors. Row loading is handed to AddDatasourceRowsContacts, while a "UserKey" info request calls
 * the authentication endpoint and returns the key from its JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BravaLor.Datasource2;

using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace VELVOVIK2017DatasourceRedtail
{
    /// <summary>
    /// Filled by JSON deserialization matching property names; a non-empty UserKey switches
    /// authentication from username/password to the key-based scheme.
    /// </summary>
    public class TRedtailDatasourceSettings
    {      
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public string ApiKey { get; set; }

        public string UserKey { get; set; }

    }


    public partial class TDatasourceRedtail : TDatasourceBase
    {

        /// <summary>
        /// Every row request is delegated unchanged to the contact loader, passing the same ref
        /// index so that loader advances the caller's position.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);

        }

        private int _pageCounter = 1;



        /// <summary>
        /// Builds one row whose index order must match the field order in CreateDatasourceFields (0
        /// Identifier through 9 Organization). Null or empty inputs become "", so a null phone
        /// gives _records[2] == "". aId is copied as given, so a null id stays null.
        /// </summary>
        protected string[] ContactRecords(string aId, string aName, string aPhone, string aPopUpUri
                                    , string aType, string aEmail, string aAddress1
                                    , string aAddress2, string aCity, string aOrganization
                                )
        {

            string[] _records = new string[10];
            _records[0] = aId;
            if (String.IsNullOrEmpty(aName))
            {
                _records[1] = "";
            }
            else
            {
                _records[1] = aName;
            }
            if (String.IsNullOrEmpty(aPhone))
            {
                _records[2] = "";
            }
            else
            {
                _records[2] = aPhone;
            }
            if (String.IsNullOrEmpty(aPopUpUri))
            {
                _records[3] = "";
            }
            else
            {
                _records[3] = aPopUpUri;
            }
            if (String.IsNullOrEmpty(aType))
            {
                _records[4] = "";
            }
            else
            {
                _records[4] = aType;
            }
            if (String.IsNullOrEmpty(aEmail))
            {
                _records[5] = "";
            }
            else
            {
                _records[5] = aEmail;
            }
            if (String.IsNullOrEmpty(aAddress1))
            {
                _records[6] = "";
            }
            else
            {
                _records[6] = aAddress1;
            }
            if (String.IsNullOrEmpty(aAddress2))
            {
                _records[7] = "";
            }
            else
            {
                _records[7] = aAddress2;
            }
            if (String.IsNullOrEmpty(aCity))
            {
                _records[8] = "";
            }
            else
            {
                _records[8] = aCity;
            }
            if (String.IsNullOrEmpty(aOrganization))
            {
                _records[9] = "";
            }
            else
            {
                _records[9] = aOrganization;
            }
            return _records;
        }

        /// <summary>
        /// Registration order defines the column positions that ContactRecords fills; reordering or
        /// inserting here without changing those indexes would shift values into the wrong fields.
        /// </summary>
        protected override void CreateDatasourceFields()
        {

            AddDatasourceField(new TDatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.String });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.Name });
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.Phone });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.Uri });
            AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.String });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.EmailAddress });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address1", FieldLabel = "Address1", FieldType = TDatasourceFieldTypeEnum.Address });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address2", FieldLabel = "Address2", FieldType = TDatasourceFieldTypeEnum.Address });
            AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.City });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.Company });
        }

        private TRedtailDatasourceSettings mSettings;

        private string _basicAuthHeader;

        /// <summary>
        /// The base initialization runs first, then the settings are parsed; a JSON "null"
        /// deserializes to null and is rejected with ArgumentException.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TRedtailDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }

            byte[] _authBytes;


            // With a UserKey the credential is Base64 of "ApiKey:UserKey", e.g. ApiKey "k" and
            // UserKey "u" give "k:u", encoded as "azp1". Without one it is Base64 of
            // "ApiKey:UserName:PassWord". The userkey flag is only set here and is not cleared in
            // the other branch.
            if (!(string.IsNullOrEmpty(mSettings.UserKey)))
            {
                _authBytes = System.Text.Encoding.UTF8.GetBytes(mSettings.ApiKey + ":" + mSettings.UserKey);
                _basicAuthHeader = System.Convert.ToBase64String(_authBytes);
                userkey = true;
            }
            else
            {
                _authBytes = System.Text.Encoding.UTF8.GetBytes(mSettings.ApiKey + ":" + mSettings.UserName + ":" + mSettings.PassWord);
                _basicAuthHeader = System.Convert.ToBase64String(_authBytes);
            }

        }

        /// <summary>
        /// Only the exact string "UserKey" is recognised; any other request returns a message
        /// string rather than throwing.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            if (aInfo == "UserKey")
            {
                return login();
            }
            return "Unknown GetInfo request.";
        }

        /// <summary>
        /// Returns "" when the request failed and no response came back. If the JSON has no
        /// "UserKey" property the cast yields null instead. A body that is not a JSON object makes
        /// JObject.Parse throw.
        /// </summary>
        protected string login()
        {
            string keycode = "";
            WebResponse _response = redtailWebRequest("https://api2.redtailtechnology.com/crm/v1/rest/authentication", 3);

            if (_response != null)
            {
                using (var reader = new StreamReader(_response.GetResponseStream()))
                {
                    JObject logininfo = JObject.Parse(reader.ReadToEnd());
                    keycode = (string)logininfo["UserKey"];
                }
            }

            return keycode;
        }

        /// <summary>
        /// The Authorization scheme follows the userkey flag, "Userkeyauth" or "Basic", with the
        /// Base64 value built at initialization. A WebException is logged and swallowed, so callers
        /// must handle a null return; other exceptions propagate.
        /// </summary>
        protected WebResponse redtailWebRequest(string aUrl, int aRetries = 3)
        {
            HttpWebRequest _req = (HttpWebRequest)HttpWebRequest.Create(aUrl);

            if (userkey == true)
            {
                _req.Headers.Add("Authorization", "Userkeyauth " + _basicAuthHeader);
            }
            else
            {
                _req.Headers.Add("Authorization", "Basic " + _basicAuthHeader);
            }

            _req.Method = "GET";

            _req.ContentType = "application/json";

            WebResponse _response = null;

            try
            {
                _response = _req.GetResponse();
            }
            catch (WebException we)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("WebException: {0}", we.Message));
                // WebException.Response is null when no HTTP reply arrived, for example on a
                // connection failure, so a status code is logged only for real HTTP error
                // responses.
                var resp = we.Response as HttpWebResponse;
                if (resp != null)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Http Status Code: {0}", resp.StatusCode));
                }
            }
            return _response;
        }

        private int _contactCounter;
        private List<string> contactIDs;
        /// <summary>
        /// Stays false until InitializeDatasource finds a non-empty UserKey; it decides which
        /// Authorization scheme redtailWebRequest sends.
        /// </summary>
        private bool userkey = false;
    }
}
