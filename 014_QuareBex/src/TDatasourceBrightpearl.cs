/*
 * Reads contacts from the Brightpearl contact service and turns them into six-column datasource
 * rows. InitializeDatasource deserializes the JSON settings and picks the web and API hosts from
 * the configured domain. GetTotal then sends an OPTIONS request that returns the list of contact
 * page URIs and estimates a total from how many there are. AddDatasourceRows reads uriList, which
 * only GetTotal fills, so GetTotal must run first. Each call to AddDatasourceRows fetches pages in
 * order with GET, keeps contacts that have an id and at least one phone, and resumes at the page
 * where the previous call stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace QuareBex
{
    public class TDatasourceBrightpearl : TDatasourceBase
    {
        #region Private members.
        /// <summary>
        /// Set by InitializeDatasource; it supplies the auth headers for every request and the
        /// account segment of every URL.
        /// </summary>
        private TBrightpearlDatasourceSettings mSettings;

        /// <summary>
        /// Index into uriList of the next page to fetch. It only increases and is kept across
        /// calls, so each portion continues after the last page read.
        /// </summary>
        private int resultCounter;

        /// <summary>
        /// Page URI suffixes returned by the OPTIONS request; each one is appended to the
        /// contact-service URL to form one GET request.
        /// </summary>
        private List<string> uriList;

        /// <summary>
        /// baseUrl is the web app host used for the pop-up links, and apiUrl is the web service
        /// host used for requests; both come from the domain switch.
        /// </summary>
        private string baseUrl, apiUrl;
        #endregion

        #region Public and protected members.
        protected override bool AddDatasourceRows(
            ref int aIndex,
            int aRequestSize,
            int? aTotal,
            List<string[]> aList)
        {
            // Contacts are the only record type, so every portion is read by the contact reader.
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// Returns true when pages remain or when the last pages were just read into aList. It
        /// returns false once every page has been consumed, once aIndex has reached aTotal, or on
        /// failure, in which case Failed is also set. For example, with three URIs and an
        /// aRequestSize of 100, a first page yielding 150 rows returns true with resultCounter at
        /// 1.
        /// </summary>
        protected bool AddDatasourceRowsContacts(
            ref int aIndex,
            int aRequestSize,
            int? aTotal,
            List<string[]> aList)
        {
            try
            {
                // If GetTotal never created uriList, reading Count here throws, and the outer
                // catch marks the import as failed.
                if (resultCounter == uriList.Count)
                {
                    return false;
                }

                // aTotal is nullable; when it is null the lifted comparison is false, so only the
                // end of uriList stops the reading.
                if (aIndex >= aTotal)
                {
                    return false;
                }

                try
                {
                    // Gives apiUrl + "/2.0.0/" + Account + "/contact-service", to which the
                    // current page suffix is appended.
                    string url = apiUrl + "/2.0.0/" + mSettings.Account + "/contact-service";

                    do
                    {

                        // A null response (a WebException is logged inside the call) marks the
                        // import as failed.
                        WebResponse resp = brightpearlWebRequest(url + uriList[resultCounter], "GET");
                        if (resp != null)
                        {
                            using (var sr = new StreamReader(resp.GetResponseStream()))
                            {
                                // A body without a "response" array makes the parse or the loop
                                // throw, and the inner catch then logs the error and fails the
                                // import.
                                JObject data = JObject.Parse(sr.ReadToEnd());

                                foreach (var p in data["response"])
                                {

                                    string id = (string)p["contactId"];
                                    // A missing first or last name is cast to null and
                                    // concatenates as empty, so a contact with neither gets a
                                    // single space as its name.
                                    string name = (string)p["firstName"] + " " + (string)p["lastName"];
                                    string primaryPhone = "";
                                    string secondaryPhone = "";
                                    string mobilePhone = "";

                                    // A contact with no communication object has no phone numbers.
                                    if ((p["communication"]?["telephones"]) != null)
                                    {
                                        // PRI, SEC and MOB are each read on their own; an absent
                                        // key leaves that phone as an empty string.
                                        if (p["communication"]["telephones"]["PRI"] != null)
                                        {
                                            primaryPhone = (string)p["communication"]["telephones"]["PRI"];
                                        }

                                        if (p["communication"]["telephones"]["SEC"] != null)
                                        {
                                            secondaryPhone = (string)p["communication"]["telephones"]["SEC"];
                                        }

                                        if (p["communication"]["telephones"]["MOB"] != null)
                                        {
                                            mobilePhone = (string)p["communication"]["telephones"]["MOB"];
                                        }
                                    }

                                    // Contacts without an id, or without any phone, are skipped
                                    // and not counted in aIndex.
                                    if (!string.IsNullOrEmpty(id))
                                    {
                                        if (!string.IsNullOrEmpty(primaryPhone)
                                            || !string.IsNullOrEmpty(secondaryPhone)
                                            || !string.IsNullOrEmpty(mobilePhone))
                                        {
                                            aList.Add(ContactRecords(id,
                                                                    name,
                                                                    primaryPhone,
                                                                    secondaryPhone,
                                                                    mobilePhone));
                                            aIndex++;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Rows already added to aList in this call are left there, but the
                            // false result and Failed end the import.
                            Failed = true;
                            return false;
                        }

                        // The page is advanced only once all of its contacts have been read,
                        // so a portion may hold more than aRequestSize rows.
                        resultCounter++;
                        if (aList.Count >= aRequestSize)
                        {
                            return true;
                        }

                    } while (resultCounter != uriList.Count);

                }
                catch (Exception ex)
                {
                    // Exceptions from parsing or from row building are logged at event level with
                    // their stack trace before the import is failed.
                    FireLogEvent(TDatasourceLogLevelEnum.Log_EVENT, String.Format("Exception while getting records: {0}", ex.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Log_EVENT, String.Format("Stacktrace: {0}", ex.StackTrace));

                    Failed = true;
                    return false;
                }

                // The loop ended because the last page was read; the rows are returned now, and
                // the next call stops at the resultCounter check.
                return true;
            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Log_ERROR, "Exception in AddDatasourceRowsContacts: e=" + ex.Message);
                Failed = true;
                return false;
            }
        }

        /// <summary>
        /// Builds one row in the field order declared by CreateDatasourceFields: id, name, primary,
        /// secondary and mobile phone, and the pop-up link. Null or empty name and phone values
        /// become empty strings.
        /// </summary>
        protected string[] ContactRecords(
            string aId,
            string aName,
            string aPrimaryPhone,
            string aSecondaryPhone,
            string aMobile)
        {
            var values = new string[6];

            values[0] = aId;

            if (String.IsNullOrEmpty(aName))
            {
                values[1] = "";
            }
            else
            {
                values[1] = aName;
            }

            if (String.IsNullOrEmpty(aPrimaryPhone))
            {
                values[2] = "";
            }
            else
            {
                values[2] = aPrimaryPhone;
            }

            if (String.IsNullOrEmpty(aSecondaryPhone))
            {
                values[3] = "";
            }
            else
            {
                values[3] = aSecondaryPhone;
            }

            if (String.IsNullOrEmpty(aMobile))
            {
                values[4] = "";
            }
            else
            {
                values[4] = aMobile;
            }

            values[5] = baseUrl + "/patt-op.php?scode=contact&cID=" + aId;

            return values;
        }

        /// <summary>
        /// The six fields are declared in the same order as the indexes 0 to 5 that ContactRecords
        /// fills, so the two must change together.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.FieldString
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.FieldTextLine
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PrimaryPhone",
                FieldLabel = "PrimaryPhone",
                FieldType = TDatasourceFieldTypeEnum.FieldPhone
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "SecondaryPhone",
                FieldLabel = "SecondaryPhone",
                FieldType = TDatasourceFieldTypeEnum.FieldPhone
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Mobile",
                FieldLabel = "Mobile",
                FieldType = TDatasourceFieldTypeEnum.FieldPhone
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.FieldURL,
            });

        }

        /// <summary>
        /// Calls the base first, then deserializes the settings. It throws ArgumentException when
        /// the JSON yields no object or when the domain is not one of the two known ones.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<TBrightpearlDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
            {
                throw new System.ArgumentException("Invalid settings.");
            }

            if (mSettings.Domain != null)
            {
                // Each accepted domain maps to a pair of hosts, one for the web app and one for
                // the API; these are the same two domains that DatasourceGetInfo offers.
                switch (mSettings.Domain)
                {
                    case "euw1.brightpearl.com":
                        baseUrl = "https://euw1.brightpearlapp.com";
                        apiUrl = "https://ws-eu1.brightpearl.com";
                        break;
                    case "use1.brightpearl.com":
                        baseUrl = "https://use1.brightpearlapp.com";
                        apiUrl = "https://ws-use.brightpearl.com";
                        break;
                    default:
                        throw new ArgumentException("Invalid domain");
                }
            }


        }

        /// <summary>
        /// Sends one request carrying the app reference and account token headers. On a
        /// WebException it logs the message and any HTTP status code, then returns null; other
        /// exceptions reach the caller's catch.
        /// </summary>
        protected WebResponse brightpearlWebRequest(string aUrl, string aRequest, int aRetries = 3)
        {
            WebResponse response = null;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(aUrl);
            webRequest.Headers.Add("brightpearl-app-ref", mSettings.AppReference);
            webRequest.Headers.Add("brightpearl-account-token", mSettings.AppToken);
            webRequest.Method = aRequest;

            try
            {
                response = webRequest.GetResponse();
            }
            catch (WebException e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Log_ERROR, String.Format("WebException: {0}", e.Message));
                HttpWebResponse httpResponse = e.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Log_EVENT, String.Format("Http Status Code: {0}", httpResponse.StatusCode));
                    // The error response is closed here because only its status code is needed.
                    httpResponse.Close();
                }
            }

            return response;
        }


        /// <summary>
        /// Estimates the record count as 200 per page URI; three URIs give 600. AddDatasourceRows
        /// uses this as aTotal and stops once aIndex reaches it.
        /// </summary>
        protected override int? GetTotal()
        {
            int total = 0;

            try
            {
                string url = apiUrl + "/2.0.0/" + mSettings.Account + "/contact-service";

                WebResponse resp = brightpearlWebRequest(url + "/contact/", "OPTIONS");
                if (resp != null)
                {
                    JToken data;
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        // Only the "getUris" array of the OPTIONS response is used; each entry is
                        // a page path below contact-service.
                        data = JObject.Parse(sr.ReadToEnd())["response"]["getUris"];
                    }

                    // uriList is only created here; if the request fails it stays unset and the
                    // import is marked as failed.
                    uriList = new List<string>();
                    foreach (var p in data)
                    {
                        uriList.Add((string)p);
                        total += 200;
                    }
                }
                else
                {
                    Failed = true;
                }
            }
            catch (Exception ex)
            {
                // On error the import is marked as failed and the total counted so far, possibly 0,
                // is returned.
                FireLogEvent(TDatasourceLogLevelEnum.Log_EVENT, String.Format("Exception while getting total: {0}", ex.Message));
                Failed = true;
            }


            return total;
        }

        /// <summary>
        /// "Domains" returns the two domains that InitializeDatasource accepts; any other request
        /// returns a message string rather than null.
        /// </summary>
        protected override Object DatasourceGetInfo(string aInfo)
        {
            if (aInfo == "Domains")
            {
                return new string[]
                {
                    "euw1.brightpearl.com",
                    "use1.brightpearl.com"
                };
            }
            else
            {
                return "Unknown GetInfo request.";
            }
        }
        #endregion
    }
}
