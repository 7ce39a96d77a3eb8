/*
 * Pulls accounts, contacts and leads from a Fuse5 installation page by page and turns each record
 * into six-column rows, one per usable phone number, in the column order declared by
 * CreateDatasourceFields. InitializeDatasource must run first, because every other method reads
 * mSettings. GetTotal must then run before AddDatasourceRows, since it fills the per-type totals
 * that decide which types are paged at all. Each page goes through Fuse5ApiRequestData, which
 * posts the JSON request and retries with growing waits, and then through GetFuse5ApiResponseData,
 * which checks the response envelope and yields its data block. Request and response errors are
 * logged and recorded in the inherited Failed flag instead of being passed to the caller.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;

using System.Web;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BravaLor;
using BravaLor.GeneralLib;
using BravaLor.Datasource2;

namespace VELVOVIK2017DatasourceFuse5 {
  public class TDatasourceFuse5 : TDatasourceBase {

    /// <summary>
    /// Read from the JSON settings in InitializeDatasource and null before that, so every other
    /// member depends on that call having run.
    /// </summary>
    private TFuse5DatasourceSettings mSettings;

    /// <summary>
    /// Offset of the next account page and the account count reported by the API. After each page
    /// that returned rows, the offset grows by the clamped page size, and paging of accounts stops
    /// once it reaches the total.
    /// </summary>
    int mAccountsIndex = 0;
    int mAccountsTotal = 0;

    /// <summary>
    /// Offset and total for contacts, handled like the account pair.
    /// </summary>
    int mContactsIndex = 0;
    int mContactsTotal = 0;

    /// <summary>
    /// Offset and total for leads, handled like the account pair.
    /// </summary>
    int mLeadsIndex = 0;
    int mLeadsTotal = 0;

    /// <summary>
    /// Each call fetches at most one page from every enabled type that still has records left, so
    /// one call can add rows of all three types. aIndex becomes the sum of the three offsets.
    /// Example: 250 accounts, no contacts or leads, and a request size of 100 give offsets of 100,
    /// 200 and 250 over three calls, and the third call returns false.
    /// </summary>
    protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList) {
      if (mSettings.IncludeAccounts && (mAccountsTotal > mAccountsIndex)) {
        AddDatasourceRowsAccounts(aRequestSize, aTotal, aList);
      }
      if (mSettings.IncludeContacts && (mContactsTotal > mContactsIndex)) {
        AddDatasourceRowsContacts(aRequestSize, aTotal, aList);
      }
      if (mSettings.IncludeLeads && (mLeadsTotal > mLeadsIndex)) {
        AddDatasourceRowsLeads(aRequestSize, aTotal, aList);
      }

      aIndex = mAccountsIndex + mContactsIndex + mLeadsIndex;
      // Does not check the Include flags. Disabled types keep totals of 0, so they can never make
      // this true.
      bool lKeepGoing = (mAccountsTotal > mAccountsIndex) || (mContactsTotal > mContactsIndex) || (mLeadsTotal > mLeadsIndex);
      FireLogEvent(TDatasourceLogLevelEnum.Error, "AddDatasourceRows call finished. AccountsIndex=" + mAccountsIndex + ", ContactsIndex=" + mContactsIndex + ", LeadsIndex=" + mLeadsIndex + ", KeepGoing=" + lKeepGoing);
      return lKeepGoing;
    }

    /// <summary>
    /// Accounts carry an array of numbers, so one account can yield several rows that share every
    /// column except the number in slot 2.
    /// </summary>
    protected void AddDatasourceRowsAccounts(int aRequestSize, int? aTotal, List<string[]> aList) {
      try {
        // One formatter per page, built with the user's country code, produces the international
        // form used for the empty and duplicate checks below.
        NumberWizard lNumberWizard = new NumberWizard(NumberWizardSupport.GetUserCountryCode(), "");

        // Limit-Parameter anpassen auf den maximalen Request eines Datasource Pulls
        if ((mAccountsIndex + aRequestSize) > mAccountsTotal) {
          // Clamps the page to what is left. Example: offset 200, request size 100 and total 250
          // give a limit of 50, and the offset later lands exactly on 250.
          aRequestSize = mAccountsTotal - mAccountsIndex;
        }

        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting accounts: index=" + mAccountsIndex + ", requestsize=" + aRequestSize);
        Fuse5ApiResponse lJResult = Fuse5ApiRequestData("account/all", mAccountsIndex, aRequestSize);
        JToken lRows = GetFuse5ApiResponseData(lJResult);
        // A response without a rows member counts as a failed page and leaves the offset
        // unchanged.
        if (lRows["rows"] != null) {
          List<string> lSingleEntry = new List<string>();
          // International forms already emitted for the current account. The list is cleared for
          // each account, so numbers are only compared within one account.
          List<string> lNumberEntry = new List<string>();
          foreach (var row in lRows["rows"]) {
            var lDynNumbers = row["phone_numbers"];
            // Accounts without a phone_numbers array produce no rows.
            if (lDynNumbers != null && lDynNumbers.Type == JTokenType.Array) {
              // source: 1x Account, dest: n entries for each number in phone_number array
              lSingleEntry.Clear();
              try {
                // Slots follow the field order of CreateDatasourceFields. A missing account_id
                // throws here and is handled by the per-row catch, which skips only that account.
                lSingleEntry.Add(row["account_id"].ToString());
                if (row["account_name"] != null) {
                  lSingleEntry.Add(row["account_name"].ToString());
                } else {
                  lSingleEntry.Add("");
                }
                // Placeholder for the phone number, overwritten for each number below.
                lSingleEntry.Add("");
                lSingleEntry.Add("phone_numbers");
                lSingleEntry.Add("Account");
                lSingleEntry.Add(MakePopupUrlAccount(mSettings.Url, row["account_id"].ToString()));
                lNumberEntry.Clear();
                foreach (var lNumberElement in lDynNumbers) {
                  string lOrigNumberString = lNumberElement.ToString();
                  string lIntNumberString = lNumberWizard.InternationalFormat(lOrigNumberString);
                  // Skips numbers the formatter returns as empty and numbers whose international
                  // form was already emitted. Example: two entries written differently that format
                  // to the same international number give one row, which carries the first entry's
                  // original text.
                  if ((lIntNumberString != "") && (!lNumberEntry.Contains(lIntNumberString))) {
                    lSingleEntry[2] = lOrigNumberString; // 2: PhoneNumber
                    // ToArray copies the trimmed values, so overwriting slot 2 for the next number
                    // does not change rows already added.
                    aList.Add((from d in lSingleEntry select d.Trim()).ToArray());
                    lNumberEntry.Add(lIntNumberString);
                  }
                }
              } catch (Exception ex) {
                // source: erroneous row, don't generate any destination rows.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Bad account record: " + ex.Message);
              }
            }
          }
          // Advances by the clamped page size, not by the number of rows received, because one
          // account can produce zero or several rows.
          mAccountsIndex += aRequestSize;
        } else {
          FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting accounts yielded no rows. Response=" + ResponseForLog(lJResult));
          Failed = true;
        }
      } catch (Exception ex) {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting accounts raised exception: ex=" + ex.Message);
        Failed = true;
      }
    }

    /// <summary>
    /// Contacts have two single-value number fields, so each contact yields at most two rows: one
    /// for phone_number and one for mobile_number.
    /// </summary>
    protected void AddDatasourceRowsContacts(int aRequestSize, int? aTotal, List<string[]> aList) {
      try {
        // Limit-Parameter anpassen auf den maximalen Request eines Datasource Pulls
        if ((mContactsIndex + aRequestSize) > mContactsTotal) {
          aRequestSize = mContactsTotal - mContactsIndex;
        }

        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting contacts: index=" + mContactsIndex + ", requestsize=" + aRequestSize);
        Fuse5ApiResponse lJResult = Fuse5ApiRequestData("contact/all", mContactsIndex, aRequestSize);
        JToken lRows = GetFuse5ApiResponseData(lJResult);
        if (lRows["rows"] != null) {
          List<string> lSingleEntry = new List<string>();
          foreach (var row in lRows["rows"]) {
            lSingleEntry.Clear();
            try {
              lSingleEntry.Add(row["contact_id"].ToString());
              // The display name joins first and last name with one space when both exist.
              // Otherwise it uses whichever one exists, and it stays empty when neither does.
              if (row["firstname"] != null && row["lastname"] != null) {
                lSingleEntry.Add(row["firstname"].ToString() + " " + row["lastname"].ToString());
              } else if (row["firstname"] != null) {
                lSingleEntry.Add(row["firstname"].ToString());
              } else if (row["lastname"] != null) {
                lSingleEntry.Add(row["lastname"].ToString());
              } else {
                lSingleEntry.Add("");
              }
              lSingleEntry.Add("");
              lSingleEntry.Add("");
              lSingleEntry.Add("Contact");
              // Slot 5, the record's link, is filled per number.
              lSingleEntry.Add("");

              // Rows
              string lOrigNumberString = "";
              // Keeps the phone number's international form so the mobile number can be compared
              // with it. It stays empty when there is no phone number, a case the mobile check's
              // emptiness test already covers.
              string lIntNumberString = "";
              if (row["phone_number"] != null) {
                lOrigNumberString = row["phone_number"].ToString();
                lIntNumberString = NumberwizardInternationalFormat(lOrigNumberString);
                if (lIntNumberString != "") {
                  lSingleEntry[2] = lOrigNumberString;
                  lSingleEntry[3] = "phone_number";
                  lSingleEntry[5] = MakePopupUrl(mSettings.Url, "Contacts", row["contact_id"].ToString());
                  aList.Add((from d in lSingleEntry select d.Trim()).ToArray());
                }
              }
              if (row["mobile_number"] != null) {
                lOrigNumberString = row["mobile_number"].ToString();
                string lMobileIntNumberString = NumberwizardInternationalFormat(lOrigNumberString);
                // Drops the mobile number when it formats to the same international number as the
                // phone number. Example: identical phone and mobile values give only the
                // phone_number row.
                if (lMobileIntNumberString != "" && (lMobileIntNumberString != lIntNumberString)) {
                  lSingleEntry[2] = lOrigNumberString;
                  lSingleEntry[3] = "mobile_number";
                  lSingleEntry[5] = MakePopupUrl(mSettings.Url, "Contacts", row["contact_id"].ToString());
                  aList.Add((from d in lSingleEntry select d.Trim()).ToArray());
                }
              }
            } catch (Exception ex) {
              // source: erroneous row, don't generate any destination rows.
              FireLogEvent(TDatasourceLogLevelEnum.Error, "Bad contact record: " + ex.Message);
            }
          }
          // Advanced only after the page's rows were read, so a page that fails leaves the offset
          // where it was.
          mContactsIndex += aRequestSize;
        } else {
          FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting contacts yielded no rows. Response=" + ResponseForLog(lJResult));
          Failed = true;
        }
      } catch (Exception ex) {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting contacts raised exception: ex=" + ex.Message);
        Failed = true;
      }
    }

    /// <summary>
    /// Same row shape and number rules as for contacts, but it reads lead_id, sets the Type slot to
    /// "Lead" and links to the Leads module.
    /// </summary>
    protected void AddDatasourceRowsLeads(int aRequestSize, int? aTotal, List<string[]> aList) {
      try {
        // Limit-Parameter anpassen auf den maximalen Request eines Datasource Pulls
        if ((mLeadsIndex + aRequestSize) > mLeadsTotal) {
          aRequestSize = mLeadsTotal - mLeadsIndex;
        }

        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting leads: index=" + mLeadsIndex + ", requestsize=" + aRequestSize);
        Fuse5ApiResponse lJResult = Fuse5ApiRequestData("lead/all", mLeadsIndex, aRequestSize);
        JToken lRows = GetFuse5ApiResponseData(lJResult);
        if (lRows["rows"] != null) {
          List<string> lSingleEntry = new List<string>();
          foreach (var row in lRows["rows"]) {
            lSingleEntry.Clear();
            try {
              lSingleEntry.Add(row["lead_id"].ToString());
              if (row["firstname"] != null && row["lastname"] != null) {
                lSingleEntry.Add(row["firstname"].ToString() + " " + row["lastname"].ToString());
              } else if (row["firstname"] != null) {
                lSingleEntry.Add(row["firstname"].ToString());
              } else if (row["lastname"] != null) {
                lSingleEntry.Add(row["lastname"].ToString());
              } else {
                lSingleEntry.Add("");
              }
              lSingleEntry.Add("");
              lSingleEntry.Add("");
              lSingleEntry.Add("Lead");
              lSingleEntry.Add("");

              // Rows
              string lOrigNumberString = "";
              string lIntNumberString = "";
              if (row["phone_number"] != null) {
                lOrigNumberString = row["phone_number"].ToString();
                lIntNumberString = NumberwizardInternationalFormat(lOrigNumberString);
                if (lIntNumberString != "") {
                  lSingleEntry[2] = lOrigNumberString;
                  lSingleEntry[3] = "phone_number";
                  lSingleEntry[5] = MakePopupUrl(mSettings.Url, "Leads", row["lead_id"].ToString());
                  aList.Add((from d in lSingleEntry select d.Trim()).ToArray());
                }
              }
              if (row["mobile_number"] != null) {
                lOrigNumberString = row["mobile_number"].ToString();
                string lMobileIntNumberString = NumberwizardInternationalFormat(lOrigNumberString);
                if (lMobileIntNumberString != "" && (lMobileIntNumberString != lIntNumberString)) {
                  lSingleEntry[2] = lOrigNumberString;
                  lSingleEntry[3] = "mobile_number";
                  lSingleEntry[5] = MakePopupUrl(mSettings.Url, "Leads", row["lead_id"].ToString());
                  aList.Add((from d in lSingleEntry select d.Trim()).ToArray());
                }
              }
            } catch (Exception ex) {
              // source: erroneous row, don't generate any destination rows.
              FireLogEvent(TDatasourceLogLevelEnum.Error, "Bad lead record: " + ex.Message);
            }
          }
          mLeadsIndex += aRequestSize;
        } else {
          FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting leads yielded no rows. Response=" + ResponseForLog(lJResult));
          Failed = true;
        }
      } catch (Exception ex) {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting leads raised exception: ex=" + ex.Message);
        Failed = true;
      }
    }

    /// <summary>
    /// Asks for one record just to read the "total" field; on any error the pull is marked Failed
    /// and 0 is returned.
    /// </summary>
    protected int DatasourceRowsAccountsTotal() {
      try {
        Fuse5ApiResponse lJResult = Fuse5ApiRequestData("account/all", 0, 1);
        // A missing total member makes the indexer return null, and converting that null throws,
        // which lands in the catch below.
        int lResult = GetFuse5ApiResponseData(lJResult)["total"].ToObject<int>();

        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting total accounts: result=" + lResult);
        return lResult;
      } catch (Exception ex) {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting total accounts raised exception: ex=" + ex.Message);
        Failed = true;
        return 0;
      }
    }

    /// <summary>
    /// Same one-record probe as for accounts, applied to contacts. Returning 0 on failure means
    /// contacts are not paged in this pull.
    /// </summary>
    protected int DatasourceRowsContactsTotal() {
      try {
        Fuse5ApiResponse lJResult = Fuse5ApiRequestData("contact/all", 0, 1);
        int lResult = GetFuse5ApiResponseData(lJResult)["total"].ToObject<int>();

        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting total contacts: result=" + lResult);
        return lResult;
      } catch (Exception ex) {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting total contacts raised exception: ex=" + ex.Message);
        Failed = true;
        return 0;
      }
    }

    /// <summary>
    /// Same one-record probe applied to leads. A failure leaves the lead total at 0.
    /// </summary>
    protected int DatasourceRowsLeadsTotal() {
      try {
        Fuse5ApiResponse lJResult = Fuse5ApiRequestData("lead/all", 0, 1);
        int lResult = GetFuse5ApiResponseData(lJResult)["total"].ToObject<int>();

        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting total leads: result=" + lResult);
        return lResult;
      } catch (Exception ex) {
        FireLogEvent(TDatasourceLogLevelEnum.Error, "Requesting total leads raised exception: ex=" + ex.Message);
        Failed = true;
        return 0;
      }
    }

    /// <summary>
    /// Declares the six columns in the order the row methods fill their slots: 0 id, 1 name, 2
    /// original number, 3 source field name, 4 record type, 5 popup link. The field list and the
    /// slot positions must change together.
    /// </summary>
    protected override void CreateDatasourceFields() {
      AddDatasourceField(new TDatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.Int, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.phone, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.Int, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.Int, Disabled = false });
      AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.uri, Disabled = false });
    }

    /// <summary>
    /// Sends one service call with an offset and limit and returns the parsed response, or null
    /// when the body is empty or the last attempt failed. aRetries counts earlier attempts, so at
    /// most four attempts are made, with waits of 1, 10 and 60 seconds between them.
    /// </summary>
    protected Fuse5ApiResponse Fuse5ApiRequestData(string aApiCall, int aIndex, int aRequestSize, int aRetries = 0) {
      try {
        // Scheme and port are forced to HTTPS on 443, and the configured path is replaced by
        // f5api/.
        UriBuilder lBaseUri = new UriBuilder(mSettings.Url) { Scheme = Uri.UriSchemeHttps, Port = 443, Path = "f5api/" };

        HttpWebRequest lReq = (HttpWebRequest)HttpWebRequest.Create(lBaseUri.Uri);
        lReq.Accept = "application/json";
        lReq.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
        lReq.Method = "POST";
        // Timeout in milliseconds, which is ten minutes per attempt.
        lReq.Timeout = 600000;

        // Offset and limit travel as strings inside the single service entry, and the API key sits
        // in the authenticate block.
        Fuse5ApiRequest lBody = new Fuse5ApiRequest() {
          authenticate = new Fuse5ApiAuthenticate() { apikey = mSettings.ApiKey },
          services = new Fuse5ApiService[] {
                new Fuse5ApiService() {
                  call = aApiCall,
                  identifier = new Fuse5ApiAllIdentifier() {
                    offset = aIndex.ToString(),
                    limit = aRequestSize.ToString(),
                  }
                }
            },
        };
        
        // The JSON body is URL-encoded and sent as the single form field named data, matching the
        // form content type set above.
        var lDataBytes = System.Text.Encoding.UTF8.GetBytes(string.Format("data={0}", HttpUtility.UrlEncode(JsonConvert.SerializeObject(lBody))));               
        using (var lReqStream = lReq.GetRequestStream()) {
          lReqStream.Write(lDataBytes, 0, lDataBytes.Length);
        }
        
        using (var lRes = (HttpWebResponse)lReq.GetResponse()) {
          using (var lResStream = new StreamReader(lRes.GetResponseStream())) {
            String lResString = lResStream.ReadToEnd();
            // An empty body, or a null parse result, falls through to return null without a retry.
            // The callers then fail when they read that null response.
            if (lResString != "") {
              // A body that is not valid JSON throws here and is retried through the general catch
              // below.
              var lResJson = Newtonsoft.Json.Linq.JToken.Parse(lResString);
              if (lResJson != null) {
                return lResJson.ToObject<Fuse5ApiResponse>();
              }
            }
          }
        }        
      } catch (WebException ex) {
        string lMessage = string.Format("Fuse5 Api Request {0} index={1} requestsize={2} throws WebException with status={3}, message=\"{4}\"", aApiCall, aIndex.ToString(), aRequestSize.ToString(), ex.Status, ex.Message);
        // An HTTP error status comes with a response, whose status code and body are added to the
        // log and which leads to a retry. Without a response, the pull is marked failed at once
        // and the request is not retried.
        using (var lResponse = ex.Response as HttpWebResponse) {
          if (lResponse != null) {
            //- get verbose HTTP status-code
            var lStatusCode = (int)lResponse.StatusCode;
            lMessage += string.Format(", response status code={0}", lStatusCode);
            //- get HTTP content
            using (var lResponseStream = new StreamReader(lResponse.GetResponseStream())) {
              String lResString = lResponseStream.ReadToEnd();
              lMessage += string.Format(", content=\"{0}\"", lResString);
            }
            FireLogEvent(TDatasourceLogLevelEnum.Error, lMessage);
            // Waits 1 s before the second attempt, 10 s before the third and 60 s before the
            // fourth. After that, the pull is marked failed and null is returned.
            if (aRetries < 3) {
              if (aRetries == 0) {
                Thread.Sleep(1000);
              } else if (aRetries == 1) {
                Thread.Sleep(10000);
              } else if (aRetries == 2) {
                Thread.Sleep(60000);
              }
              return Fuse5ApiRequestData(aApiCall, aIndex, aRequestSize, aRetries + 1);
            } else {
              Failed = true;
            }
          } else {
            FireLogEvent(TDatasourceLogLevelEnum.Error, lMessage);
            Failed = true;
          }
        }
      } catch (Exception ex) {
        // Any other error, including a parse failure, follows the same retry schedule.
        string lMessage = string.Format("Fuse5 Api Request {0} index={1} requestsize={2} throws Exception with message=\"{3}\"", aApiCall, aIndex.ToString(), aRequestSize.ToString(), ex.Message);
        FireLogEvent(TDatasourceLogLevelEnum.Error, lMessage);
        if (aRetries < 3) {
          if (aRetries == 0) {
            Thread.Sleep(1000);
          } else if (aRetries == 1) {
            Thread.Sleep(10000);
          } else if (aRetries == 2) {
            Thread.Sleep(60000);
          }
          return Fuse5ApiRequestData(aApiCall, aIndex, aRequestSize, aRetries + 1);
        } else {
          Failed = true;
        }
      }
      // Reached after a final failure or an empty body, so callers must expect null.
      return null;
    }

    /// <summary>
    /// Serializes the response back to JSON and masks every apikey at any depth with ***, including
    /// the one echoed inside each service's request. This lets the response be written to the log
    /// without the key.
    /// </summary>
    private static string ResponseForLog(Fuse5ApiResponse aApiResponse) {
      if (aApiResponse == null) {
        return "null";
      }
      JToken lJson = JToken.FromObject(aApiResponse);
      // The matches are copied to a list first, so the tree is not changed while it is still being
      // searched.
      foreach (var lKeyToken in lJson.SelectTokens("..apikey").ToList()) {
        lKeyToken.Replace("***");
      }
      return lJson.ToString(Formatting.None);
    }

    /// <summary>
    /// Returns the data block of the single service response. It throws InvalidOperationException
    /// with a reason for each envelope fault: no authenticate block, a status other than exactly
    /// "success", not exactly one service, or no response or data. The row and total methods catch
    /// these exceptions and mark the pull failed.
    /// </summary>
    private JToken GetFuse5ApiResponseData(Fuse5ApiResponse aApiResponse) {
      if (aApiResponse.authenticate != null) {
        if (aApiResponse.authenticate.status == "success") {
          if ((aApiResponse.services != null) && (aApiResponse.services.Count() == 1)) {
            var lFirstService = aApiResponse.services.First();
            if (lFirstService.response != null) {
              if (lFirstService.response.data != null) {
                return JToken.FromObject(lFirstService.response.data);
              } else {
                throw new InvalidOperationException("Fuse 5 API service response doesn't contain data.");
              }
            } else {
              throw new InvalidOperationException("Fuse 5 API response doesn't contain a service response.");
            }
          } else {
            throw new InvalidOperationException("Fuse 5 API response contains invalid service data.");
          }
        } else {
          if (aApiResponse.authenticate.error != null) {
            throw new InvalidOperationException(string.Format("Fuse 5 API responds with authentication unsuccessfull. Error code={0}, message=\"{1}\"", aApiResponse.authenticate.error.code, aApiResponse.authenticate.error.message));
          } else {
            throw new InvalidOperationException("Fuse 5 API responds with authentication unsuccessfull, without error description");
          }
        }
      } else {
        throw new InvalidOperationException("Fuse 5 API responds without authenticate response.");
      }
    }

    /// <summary>
    /// Asks for the count of each enabled type once and stores it for paging, while disabled types
    /// keep 0. Example: 120 accounts, contacts disabled and 30 leads give 150.
    /// </summary>
    protected override int? GetTotal() {
      int lTotal = 0;
      
      if (mSettings.IncludeAccounts) {
        mAccountsTotal = DatasourceRowsAccountsTotal();
        lTotal += mAccountsTotal;
      }

      if (mSettings.IncludeContacts) {
        mContactsTotal = DatasourceRowsContactsTotal();
        lTotal += mContactsTotal;
      }

      if (mSettings.IncludeLeads) {
        mLeadsTotal = DatasourceRowsLeadsTotal();
        lTotal += mLeadsTotal;
      }

      return lTotal;      
    }

    /// <summary>
    /// Builds index.php?module=&amp;action=DetailView&amp;record= for one record of a module
    /// ("Contacts", "Leads").
    /// </summary>
    protected string MakePopupUrl(string aBaseUrl, string aModule, string aRecord) {
      // Scheme and port are forced to HTTPS on 443. index.php is appended to the configured path,
      // so a Url whose path is /crm/ gives /crm/index.php, while a path without the trailing slash
      // is joined directly to index.php.
      UriBuilder lBaseUri = new UriBuilder(aBaseUrl) { Scheme = Uri.UriSchemeHttps, Port = 443 };
      lBaseUri.Path += "index.php";
      // Parameters already in the Url's query are kept, the three set here overwrite any with the
      // same names, and ToString encodes the values when the query is rebuilt.
      NameValueCollection lHttpValueCollection = HttpUtility.ParseQueryString(lBaseUri.Query);
      lHttpValueCollection["module"] = aModule;
      lHttpValueCollection["action"] = "DetailView";
      lHttpValueCollection["record"] = aRecord;
      lBaseUri.Query = lHttpValueCollection.ToString();
      return lBaseUri.Uri.ToString();
    }

    /// <summary>
    /// Account links point to a different target than contacts and leads: the quickAccountVoip file
    /// of the Accounts AJAX action, keyed by accid. HTTPS and path handling are the same as in
    /// MakePopupUrl.
    /// </summary>
    protected string MakePopupUrlAccount(string aBaseUrl, string aAccountId) {
      UriBuilder lBaseUri = new UriBuilder(aBaseUrl) { Scheme = Uri.UriSchemeHttps, Port = 443 };
      lBaseUri.Path += "index.php";
      NameValueCollection lHttpValueCollection = HttpUtility.ParseQueryString(lBaseUri.Query);
      lHttpValueCollection["module"] = "Accounts";
      lHttpValueCollection["action"] = "AccountsAjax";
      lHttpValueCollection["file"] = "quickAccountVoip";
      lHttpValueCollection["accid"] = aAccountId;
      lBaseUri.Query = lHttpValueCollection.ToString();
      return lBaseUri.Uri.ToString();
    }

    /// <summary>
    /// The base class processes the settings first, then the same JSON is read into mSettings,
    /// which all later calls rely on.
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) {
      base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
      mSettings = JsonConvert.DeserializeObject<TFuse5DatasourceSettings>(aJsonDatasourceSettings);
    }

    //- Constructor ---------------------------------------------------
    public TDatasourceFuse5() {
      
    }
  }
}
