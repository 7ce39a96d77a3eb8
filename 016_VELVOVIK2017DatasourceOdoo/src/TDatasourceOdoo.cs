/*
 * Reads customer contacts from an Odoo server over XML-RPC and hands them to the datasource base
 * in batches. InitializeDatasource parses the JSON settings and normalises the server url. The
 * first AddDatasourceRows call logs in to get a user id, and each call then searches res.partner
 * for customers and reads them one id at a time. Partners with a phone or a mobile become
 * five-column rows from ContactRecords, in the order the fields are declared in
 * CreateDatasourceFields. The uid, results and counter fields keep their values between calls, so
 * each batch resumes where the previous one stopped.
 */
using System;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using CookComputing.XmlRpc;
using System.Collections.Generic;

namespace VELVOVIK2017DatasourceOdoo
{
    public class TDatasourceOdoo : TDatasourceBase
    {
        private TOdooDatasourceSettings mSettings = null;
        /// <summary>
        /// Stays null until Login succeeds, and AddDatasourceRowsContacts uses that to decide
        /// whether to log in.
        /// </summary>
        private string uid = null;
        private int[] databaseIdentifiers;
        /// <summary>
        /// Partner ids from the latest search; counter indexes into them and is never reset, so it
        /// carries across batches.
        /// </summary>
        private object[] results = null;
        private int counter = 0;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // When aTotal is null the comparison is false, so there is no upper bound from the
                // caller.
                if (aIndex >= aTotal)
                    return false;

                if (string.IsNullOrEmpty(this.uid)) // Not yet logged in
                {
                    this.Login();
                    if (string.IsNullOrEmpty(this.uid))
                    {
                        Failed = true;
                        return false;
                    }
                }
                else // Already logged in
                {
                    // Every id was read in an earlier batch, so there is nothing left to return.
                    if (counter >= results.Length)
                        return false;
                }


                try
                {
                    // This becomes the positional arguments of execute_kw: the outer array holds
                    // one argument, the search domain, which holds one condition triple.
                    string[][][] searchCriteria = new string[1][][];
                    searchCriteria[0] = new string[1][];
                    searchCriteria[0][0] = new string[3] { "customer", "=", "true" };
                    GetDatabaseIDs proxyIDs = new GetDatabaseIDs()
                    {
                        Url = this.mSettings.url + "/xmlrpc/2/object"
                    };
                    // The search runs again on each call, and reading continues from the position
                    // counter reached in the previous batch.
                    this.results = proxyIDs.GetDatabases(this.mSettings.database, this.uid, this.mSettings.password, "res.partner", "search", searchCriteria);
                    // Each read call is passed this one-element array, so each call fetches
                    // exactly one partner.
                    this.databaseIdentifiers = new int[1];
                    // Sent as the keyword arguments of execute_kw, so that read returns only these
                    // columns.
                    object listParams = new
                    {
                        fields = new string[] { "name", "phone", "mobile", "display_name", "id" }
                    };

                    GetRecords proxyRecords = new GetRecords()
                    {
                        Url = this.mSettings.url + "/xmlrpc/2/object"
                    };
                    // When the search returned no ids, or no more than counter, no record is read.
                    while (this.counter < results.Length)
                    {
                        this.databaseIdentifiers[0] = (int)this.results[counter];
                        XmlRpcStruct[] result = proxyRecords.GetRecord(this.mSettings.database, this.uid, this.mSettings.password, "res.partner", "read", this.databaseIdentifiers, listParams);
                        // A read for one id returns a one-element array, so only result[0] is
                        // used.
                        string id = result[0]["id"].ToString();
                        string name = result[0]["name"].ToString();
                        string displayName = result[0]["display_name"].ToString();
                        string mobile = result[0]["mobile"].ToString();
                        string phone = result[0]["phone"].ToString();
                        if (!string.IsNullOrEmpty(id))
                        {
                            // An empty Odoo field arrives as a boolean false, whose ToString is
                            // "False". A partner with neither number set is skipped, but counter
                            // still advances.
                            if(phone != "False" || mobile != "False")
                            {
                                aList.Add(ContactRecords(id, name, displayName, phone, mobile));
                                aIndex++;

                                // The check is against the whole list, not only the rows added in
                                // this call. For example, with aRequestSize 2 and ids 7, 9 and 12,
                                // where 9 has no number, 7 and 12 are added and the loop stops
                                // with counter at 3.
                                if (aList.Count >= aRequestSize)
                                {
                                    // The break skips the increment at the bottom of the loop, so
                                    // the id just added must be counted here, or it would be read
                                    // again next call.
                                    this.counter++;
                                    break;
                                }
                            }
                        }
                        this.counter++;
                    }
                }
                catch (XmlRpcFaultException x)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.logError, "Server exception while trying to call method: " + x.FaultCode + ", " + x.FaultString);
                    Failed = true;
                    return false;
                }
                catch (Exception e)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.logError, "Error while trying to call method: " + e.Message);
                    Failed = true;
                    return false;
                }
            }

            catch (Exception x)
            {
                FireLogEvent(TDatasourceLogLevelEnum.logWarning, string.Format("Exception while getting records: {0}", x.Message));
                FireLogEvent(TDatasourceLogLevelEnum.logWarning, string.Format("Stacktrace: {0}", x.StackTrace));
                Failed = true;
                return false;
            }

            // Also returned when the loop ran out of ids. The next call then finds counter at the
            // end and returns false.
            return true;
        }

        /// <summary>
        /// Builds a row in field order: id, display name, phone, mobile and a link to the partner's
        /// form.
        /// </summary>
        protected string[] ContactRecords(string aId, string aName, string aDisplayName, string aPhone, string aMobile)
        {
            string[] row = new string[5];

            row[0] = aId;
            // Falls back from display name to name. For example, display "Acme, Jo" with name "Jo"
            // gives "Acme, Jo", and if both are empty the row gets "".
            if (string.IsNullOrEmpty(aDisplayName) && string.IsNullOrEmpty(aName))
            {
                row[1] = "";
            }
            else if(!string.IsNullOrEmpty(aDisplayName))
            {
                row[1] = aDisplayName;
            }
            else if(!string.IsNullOrEmpty(aName))
            {
                row[1] = aName;
            }
            if (aPhone == "False" || string.IsNullOrEmpty(aPhone))
            {
                row[2] = "";
            }
            else
            {
                row[2] = aPhone;
            }
            if (aMobile == "False" || string.IsNullOrEmpty(aMobile))
            {
                row[3] = "";
            }
            else
            {
                row[3] = aMobile;
            }
            // The link is built from the normalised url, for example the url followed by
            // "/web#id=42&model=res.partner" for id 42.
            row[4] = this.mSettings.url + "/web#id="+aId+"&model=res.partner";

            return row;
        }

        /// <summary>
        /// The order here must match the indexes ContactRecords fills in row.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.fieldTypeString
            });
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.fieldTypeString
            });
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.fieldTypePhoneList
            });
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Mobile",
                FieldLabel = "Mobile",
                FieldType = TDatasourceFieldTypeEnum.fieldTypePhoneList
            });
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.fieldTypeURI
            });
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {

            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TOdooDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
                throw new ArgumentException("Invalid settings.");

            // Dropping one trailing slash avoids a double slash when the "/xmlrpc/2/..." paths are
            // appended.
            if (mSettings.url.EndsWith("/"))    // Remove the trailing "/" from the url if it exists
                mSettings.url = mSettings.url.Remove(mSettings.url.Length - 1);

            if (!mSettings.url.StartsWith("http")) // Prepend "https://" to the url if it doesn't already exist
                mSettings.url = "https://" + mSettings.url;
        }

        /// <summary>
        /// Sets uid to the id returned by authenticate. On any exception it only logs, leaving uid
        /// null, and the caller then marks the datasource failed.
        /// </summary>
        protected void Login()
        {

            try
            {
                string[] userAgentEnv = new string[0];
                Authentication proxyAuthentication = new Authentication()
                {
                    Url = this.mSettings.url + "/xmlrpc/2/common"
                };
                object identifier = proxyAuthentication.GetID(this.mSettings.database, this.mSettings.user, this.mSettings.password, userAgentEnv);

                FireLogEvent(TDatasourceLogLevelEnum.logDump, "Login result: " + identifier.ToString());
                this.uid = identifier.ToString();
            }
            catch (XmlRpcFaultException x)
            {
                FireLogEvent(TDatasourceLogLevelEnum.logError, "Server exception while trying to log in: " + x.FaultCode + ", " + x.FaultString);
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.logError, "Error while trying to log in: " + e.Message);
            }

        }

    }
}
