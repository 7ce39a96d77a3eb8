using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using BravaLor.Datasource2;

using Newtonsoft.Json.Linq;

namespace VELVOVIK2017DatasourceRedtail
{
    public partial class TDatasourceRedtail : TDatasourceBase
    {
        private const string cRedtailRestUri = "https://api2.redtailtechnology.com/crm/v1/rest/";

        /// <summary>
        /// Pages through the contact list (page _pageCounter, its ids kept in contactIDs) and reads each
        /// contact's details, one row per phone number, until aList holds aRequestSize rows. An empty page
        /// ends the import; a page or contact that can't be read marks the import Failed.
        /// </summary>
        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            while (aList.Count < aRequestSize)
            {
                if ((contactIDs == null) || (contactIDs.Count == 0))
                {
                    JObject _page = redtailGet(cRedtailRestUri + "contacts?page=" + _pageCounter);
                    if (_page == null)
                    {
                        Failed = true;
                        return false;
                    }
                    contactIDs = (_page["Contacts"] ?? new JArray()).Select(c => (string)c["ClientID"]).ToList();
                    if (contactIDs.Count == 0)
                    {
                        return false;
                    }
                    _pageCounter++;
                }

                string _id = contactIDs[0];
                JObject _contact = redtailGet(cRedtailRestUri + "contacts/" + _id + "/master");
                if (_contact == null)
                {
                    Failed = true;
                    return false;
                }
                JToken _record = _contact["ContactRecord"];
                JToken _email = (_contact["Emails"] ?? new JArray()).FirstOrDefault();
                JToken _address = (_contact["Addresses"] ?? new JArray()).FirstOrDefault();
                foreach (JToken _phone in _contact["Phones"] ?? new JArray())
                {
                    aList.Add(ContactRecords(_id, (string)_record?["Name"], (string)_phone["Number"], "https://crm.redtailtechnology.com/contacts/" + _id
                        , (string)_phone["TypeDesc"], (string)_email?["Address"], (string)_address?["Address1"]
                        , (string)_address?["Address2"], (string)_address?["City"], (string)_record?["CompanyName"]));
                }
                contactIDs.RemoveAt(0);
                _contactCounter++;
                aIndex = _contactCounter;
            }
            return true;
        }

        /// <summary>
        /// GET of a Redtail route through redtailWebRequest; null when it failed (already logged).
        /// </summary>
        private JObject redtailGet(string aUrl)
        {
            WebResponse _response = redtailWebRequest(aUrl);
            if (_response == null)
            {
                return null;
            }
            using (_response)
            using (var reader = new StreamReader(_response.GetResponseStream()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
    }
}
