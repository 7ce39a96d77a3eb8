/*
 * Reads accounts, contacts and leads from a Dynamics 365 organization service and turns them into
 * flat string rows, one row per non-empty phone number on a record. InitializeDatasource must run
 * first: it parses and checks the JSON settings, fills in the popup domain when none is given,
 * signs in and stores the service that every page query uses. AddDatasourceRows is then called
 * over and over; it reads accounts first, then contacts, then leads, in pages of 100 records,
 * until the caller's request size is reached. The per-entity indexes and done flags keep their
 * values between calls, so each call resumes where the previous one stopped.
 * TryAddDatasourceRecord builds every row in the same column order that CreateDatasourceFields
 * declares.
 */
using BravaLor.Datasource2;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;

namespace RenraBex
{
    public class TDatasourceDynamics365 : TDatasourceBase
    {
        /// <summary>
        /// Stays null until InitializeDatasource has parsed it; the page methods read
        /// PopupDomainUri from it and TryAddDatasourceRecord reads DatasourceVersion, so neither
        /// may run before initialization.
        /// </summary>
        private Dynamics365DatasourceSettings mSettings = null;
        /// <summary>
        /// Holds whichever proxy InitializeDatasource found; every RetrieveMultiple call goes
        /// through it.
        /// </summary>
        private IOrganizationService mService = null;

        /// <summary>
        /// Each index counts records read so far, not rows produced, and also drives the next page
        /// number. A done flag is set once a page comes back with fewer than 100 records. Nothing
        /// in this class resets these fields.
        /// </summary>
        private int mAccountsIndex = 0; private bool mAccountsDone = false;
        private int mContactsIndex = 0; private bool mContactsDone = false;
        private int mLeadsIndex = 0; private bool mLeadsDone = false;

        /// <summary>
        /// Fills aList until it holds at least aRequestSize rows or all three entity types are used
        /// up. A record can yield several rows, so the list can overshoot. For example, with a
        /// request of 50, a first account page that yields 140 rows ends the account loop after one
        /// page, and the call returns with 140 rows. aTotal is used only for progress reports.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // Contacts are not read until accounts are done, and leads not until contacts are
                // done. If accounts alone fill the request, both later loops are skipped, and the
                // next call picks up with accounts again.
                while (aList.Count < aRequestSize && !mAccountsDone)
                {
                    AddDatasourceRowsAccounts(aList);
                    // Progress counts records read across all three entity types, not rows added
                    // to the list.
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mAccountsIndex + mContactsIndex + mLeadsIndex, aTotal);
                    if (mAccountsDone) FireLogEvent(TDatasourceLogLevelEnum.info, $"Dynamics365 accounts query finished with {mAccountsIndex} items");
                }
            }
            catch (Exception ex)
            {
                // An account failure is logged and thrown again as a new Exception whose message
                // joins the outer and inner messages. Only that text reaches the caller, not the
                // original exception object.
                if (ex.InnerException != null)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.error, $"Error querying Accounts: {ex.Message}. {ex.InnerException.Message}");
                    throw new Exception(ex.Message + ". " + ex.InnerException.Message);
                }
                else
                {
                    FireLogEvent(TDatasourceLogLevelEnum.error, $"Error querying Accounts: {ex.Message}");
                    throw new Exception(ex.Message);
                }
            }

            // Contacts are read and their errors handled the same way as accounts.
            try
            {
                while (aList.Count < aRequestSize && !mContactsDone)
                {
                    AddDatasourceRowsContacts(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mAccountsIndex + mContactsIndex + mLeadsIndex, aTotal);
                    if (mContactsDone) FireLogEvent(TDatasourceLogLevelEnum.info, $"Dynamics365 contacts query finished with {mContactsIndex} items");
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.error, $"Error querying Contacts: {ex.Message}. {ex.InnerException.Message}");
                    throw new Exception(ex.Message + ". " + ex.InnerException.Message);
                }
                else
                {
                    FireLogEvent(TDatasourceLogLevelEnum.error, $"Error querying Contacts: {ex.Message}");
                    throw new Exception(ex.Message);
                }
            }

            // Leads are the last stage, and their errors are handled differently from the two
            // stages above.
            try
            {
                while (aList.Count < aRequestSize && !mLeadsDone)
                {
                    AddDatasourceRowsLeads(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mAccountsIndex + mContactsIndex + mLeadsIndex, aTotal);
                    if (mLeadsDone) FireLogEvent(TDatasourceLogLevelEnum.info, $"Dynamics365 leads query finished with {mLeadsIndex} items");
                }
            }
            catch (Exception ex)
            {
                // Lead errors are logged but not thrown again, so the call still returns the rows
                // collected so far.
                if (ex.InnerException != null)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.error, $"Error querying leads: {ex.Message}. {ex.InnerException.Message}");
                }
                else
                {
                    FireLogEvent(TDatasourceLogLevelEnum.error, $"Error querying leads: {ex.Message}");
                }
                // Marking leads as done after a failure ends the import instead of retrying the
                // same page on the next call.
                mLeadsDone = true;
            }

            // Reports records read, not rows. For example, 200 accounts plus 35 contacts gives
            // 235, however many phone rows they produced.
            aIndex = mAccountsIndex + mContactsIndex + mLeadsIndex;
            // True while any entity type still has pages to read. For example, with accounts and
            // contacts done and leads open, it returns true and the caller asks again.
            return !mAccountsDone || !mContactsDone || !mLeadsDone;
        }

        protected void AddDatasourceRowsAccounts(List<string[]> aList)
        {
            // Builds one page query for the account entity; exceptions from it reach the catch in
            // AddDatasourceRows.
            QueryExpression query = new QueryExpression();
            query.PageInfo = new PagingInfo();
            // The page number is derived from the records already read. For example, after 200
            // records the next page is 200 / 100 + 1 = 3. This only holds if every page before the
            // last had exactly 100 records, which the done check below guarantees, and if the
            // page count of 100 set below stays the same.
            query.PageInfo.PageNumber = mAccountsIndex / 100 + 1;
            // The page size of 100 must match the divisor used for the page number and the
            // fewer-than-100 end check; changing one without the others skips or repeats records.
            query.PageInfo.Count = 100;
            query.PageInfo.ReturnTotalRecordCount = true;
            query.EntityName = "account";
            // Only these attributes come back. Any attribute missing from the returned record is
            // turned into an empty string by the Contains checks below.
            query.ColumnSet = new ColumnSet(new string[] { "accountnumber", "name", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_telephone1", "address2_telephone2", "address2_telephone3", "telephone1", "telephone2", "telephone3", "emailaddress1", "address1_line1", "address1_line2", "address1_line3", "address1_city", "address1_country" });

            // One service round trip per call, returning at most 100 records.
            EntityCollection results = mService.RetrieveMultiple(query);
            foreach (Entity e in results.Entities)
            {
                // The account number serves as the row identifier and is empty when the record has
                // none.
                string lAccountNumber = ((e.Attributes.Contains("accountnumber")) ? e.Attributes["accountnumber"].ToString() : "");
                string lDisplayName = ((e.Attributes.Contains("name")) ? e.Attributes["name"].ToString() : "");
                // A popup link is built for each record from the configured domain, with path
                // main.aspx and a query naming the entity, the record page type and the record
                // Guid.
                UriBuilder lPopupUri = new UriBuilder(mSettings.PopupDomainUri);
                lPopupUri.Path = "main.aspx";
                // Parsing the existing query first keeps any parameters already on PopupDomainUri
                // and only overwrites the three keys set here.
                NameValueCollection lQuery = HttpUtility.ParseQueryString(lPopupUri.Query);
                lQuery["etn"] = e.LogicalName;
                lQuery["pagetype"] = "entityrecord";
                lQuery["id"] = e.Id.ToString();
                // The collection returned by ParseQueryString encodes its values when turned back
                // into a query string.
                lPopupUri.Query = lQuery.ToString();
                string lPopupUriString = lPopupUri.Uri.ToString();
                string lEMail = ((e.Attributes.Contains("emailaddress1")) ? e.Attributes["emailaddress1"].ToString() : "");
                string lAddress1_Line1 = ((e.Attributes.Contains("address1_line1")) ? e.Attributes["address1_line1"].ToString() : "");
                string lAddress1_Line2 = ((e.Attributes.Contains("address1_line2")) ? e.Attributes["address1_line2"].ToString() : "");
                string lAddress1_Line3 = ((e.Attributes.Contains("address1_line3")) ? e.Attributes["address1_line3"].ToString() : "");
                // Joins the three lines with single spaces and skips separators after empty lines.
                // For example, "A", "", "C" becomes "A C", while "", "B", "" becomes "B " and is
                // trimmed to "B".
                string lAddress = (lAddress1_Line1 + (string.IsNullOrEmpty(lAddress1_Line1) ? "" : " ") + lAddress1_Line2 + (string.IsNullOrEmpty(lAddress1_Line2) ? "" : " ") + lAddress1_Line3).Trim();
                string lCity = ((e.Attributes.Contains("address1_city")) ? e.Attributes["address1_city"].ToString() : "");
                string lCountry = ((e.Attributes.Contains("address1_country")) ? e.Attributes["address1_country"].ToString() : "");

                // Each phone attribute that is present becomes its own row, labelled with the
                // attribute name, so one account yields between zero and nine rows. Accounts pass
                // an empty company.
                if (e.Attributes.Contains("address1_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone1", e.Attributes["address1_telephone1"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address1_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone2", e.Attributes["address1_telephone2"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address1_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone3", e.Attributes["address1_telephone3"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone1", e.Attributes["address2_telephone1"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone2", e.Attributes["address2_telephone2"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone3", e.Attributes["address2_telephone3"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone1")) TryAddDatasourceRecord(e.LogicalName, "telephone1", e.Attributes["telephone1"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone2")) TryAddDatasourceRecord(e.LogicalName, "telephone2", e.Attributes["telephone2"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone3")) TryAddDatasourceRecord(e.LogicalName, "telephone3", e.Attributes["telephone3"].ToString(), lAccountNumber, lDisplayName, lPopupUriString, "", lEMail, lAddress, lCity, lCountry, aList);
            }
            // Advances by records returned, so the next call computes the following page number.
            mAccountsIndex += results.Entities.Count;
            // If the final page holds exactly 100 records, the next call fetches an empty page and
            // sets the flag there. For example, 200 accounts take three calls: pages 1 and 2 are
            // full, page 3 is empty, and the index ends at 200.
            if (results.Entities.Count < 100)
            {
                //Last records
                mAccountsDone = true;
            }
        }

        /// <summary>
        /// Follows the account page method, but for contacts: the identifier is contactid and the
        /// company attribute fills the organization column.
        /// </summary>
        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            QueryExpression query = new QueryExpression();
            query.PageInfo = new PagingInfo();
            // Same page number rule as for accounts, using the contact index.
            query.PageInfo.PageNumber = mContactsIndex / 100 + 1;
            query.PageInfo.Count = 100;
            query.PageInfo.ReturnTotalRecordCount = true;
            query.EntityName = "contact";
            query.ColumnSet = new ColumnSet(new string[] { "contactid", "fullname", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_telephone1", "address2_telephone2", "address2_telephone3", "address3_telephone1", "address3_telephone2", "address3_telephone3", "assistantphone", "business2", "callback", "company", "home2", "mobilephone", "telephone1", "telephone2", "telephone3", "company", "emailaddress1", "address1_line1", "address1_line2", "address1_line3", "address1_city", "address1_country" });

            EntityCollection results = mService.RetrieveMultiple(query);
            foreach (Entity e in results.Entities)
            {
                // The identifier comes from the contactid attribute, turned into a string.
                string lContactId = ((e.Attributes.Contains("contactid")) ? e.Attributes["contactid"].ToString() : "");
                string lDisplayName = ((e.Attributes.Contains("fullname")) ? e.Attributes["fullname"].ToString() : "");
                UriBuilder lPopupUri = new UriBuilder(mSettings.PopupDomainUri);
                lPopupUri.Path = "main.aspx";
                NameValueCollection lQuery = HttpUtility.ParseQueryString(lPopupUri.Query);
                lQuery["etn"] = e.LogicalName;
                lQuery["pagetype"] = "entityrecord";
                lQuery["id"] = e.Id.ToString();
                lPopupUri.Query = lQuery.ToString();
                string lPopupUriString = lPopupUri.Uri.ToString();
                // The company attribute becomes the organization value of every row for this
                // contact.
                string lCompany = ((e.Attributes.Contains("company")) ? e.Attributes["company"].ToString() : "");
                string lEMail = ((e.Attributes.Contains("emailaddress1")) ? e.Attributes["emailaddress1"].ToString() : "");
                string lAddress1_Line1 = ((e.Attributes.Contains("address1_line1")) ? e.Attributes["address1_line1"].ToString() : "");
                string lAddress1_Line2 = ((e.Attributes.Contains("address1_line2")) ? e.Attributes["address1_line2"].ToString() : "");
                string lAddress1_Line3 = ((e.Attributes.Contains("address1_line3")) ? e.Attributes["address1_line3"].ToString() : "");
                string lAddress = (lAddress1_Line1 + (string.IsNullOrEmpty(lAddress1_Line1) ? "" : " ") + lAddress1_Line2 + (string.IsNullOrEmpty(lAddress1_Line2) ? "" : " ") + lAddress1_Line3).Trim();
                string lCity = ((e.Attributes.Contains("address1_city")) ? e.Attributes["address1_city"].ToString() : "");
                string lCountry = ((e.Attributes.Contains("address1_country")) ? e.Attributes["address1_country"].ToString() : "");

                if (e.Attributes.Contains("address1_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone1", e.Attributes["address1_telephone1"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address1_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone2", e.Attributes["address1_telephone2"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address1_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone3", e.Attributes["address1_telephone3"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone1", e.Attributes["address2_telephone1"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone2", e.Attributes["address2_telephone2"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone3", e.Attributes["address2_telephone3"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address3_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address3_telephone1", e.Attributes["address3_telephone1"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address3_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address3_telephone2", e.Attributes["address3_telephone2"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address3_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address3_telephone3", e.Attributes["address3_telephone3"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("assistantphone")) TryAddDatasourceRecord(e.LogicalName, "assistantphone", e.Attributes["assistantphone"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("business2")) TryAddDatasourceRecord(e.LogicalName, "business2", e.Attributes["business2"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("callback")) TryAddDatasourceRecord(e.LogicalName, "callback", e.Attributes["callback"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("company")) TryAddDatasourceRecord(e.LogicalName, "company", e.Attributes["company"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("home2")) TryAddDatasourceRecord(e.LogicalName, "home2", e.Attributes["home2"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("mobilephone")) TryAddDatasourceRecord(e.LogicalName, "mobilephone", e.Attributes["mobilephone"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone1")) TryAddDatasourceRecord(e.LogicalName, "telephone1", e.Attributes["telephone1"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone2")) TryAddDatasourceRecord(e.LogicalName, "telephone2", e.Attributes["telephone2"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone3")) TryAddDatasourceRecord(e.LogicalName, "telephone3", e.Attributes["telephone3"].ToString(), lContactId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
            }
            // The same end-of-data rule as for accounts: a short page marks contacts as done.
            mContactsIndex += results.Entities.Count;
            if (results.Entities.Count < 100)
            {
                //Last records
                mContactsDone = true;
            }
        }

        /// <summary>
        /// Follows the account page method, but for leads: the identifier is leadid and companyname
        /// fills the organization column.
        /// </summary>
        protected void AddDatasourceRowsLeads(List<string[]> aList)
        {
            QueryExpression query = new QueryExpression();
            query.PageInfo = new PagingInfo();
            // Same page number rule, using the lead index.
            query.PageInfo.PageNumber = mLeadsIndex / 100 + 1;
            query.PageInfo.Count = 100;
            query.PageInfo.ReturnTotalRecordCount = true;
            query.EntityName = "lead";
            query.ColumnSet = new ColumnSet(new string[] { "leadid", "fullname", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_telephone1", "address2_telephone2", "address2_telephone3", "mobilephone", "telephone1", "telephone2", "telephone3", "companyname", "emailaddress1", "address1_line1", "address1_line2", "address1_line3", "address1_city", "address1_country" });

            EntityCollection results = mService.RetrieveMultiple(query);
            foreach (Entity e in results.Entities)
            {
                string lLeadId = ((e.Attributes.Contains("leadid")) ? e.Attributes["leadid"].ToString() : "");
                string lDisplayName = ((e.Attributes.Contains("fullname")) ? e.Attributes["fullname"].ToString() : "");
                UriBuilder lPopupUri = new UriBuilder(mSettings.PopupDomainUri);
                lPopupUri.Path = "main.aspx";
                NameValueCollection lQuery = HttpUtility.ParseQueryString(lPopupUri.Query);
                lQuery["etn"] = e.LogicalName;
                lQuery["pagetype"] = "entityrecord";
                lQuery["id"] = e.Id.ToString();
                lPopupUri.Query = lQuery.ToString();
                string lPopupUriString = lPopupUri.Uri.ToString();
                // Leads take their organization value from companyname, not from company.
                string lCompany = ((e.Attributes.Contains("companyname")) ? e.Attributes["companyname"].ToString() : "");
                string lEMail = ((e.Attributes.Contains("emailaddress1")) ? e.Attributes["emailaddress1"].ToString() : "");
                string lAddress1_Line1 = ((e.Attributes.Contains("address1_line1")) ? e.Attributes["address1_line1"].ToString() : "");
                string lAddress1_Line2 = ((e.Attributes.Contains("address1_line2")) ? e.Attributes["address1_line2"].ToString() : "");
                string lAddress1_Line3 = ((e.Attributes.Contains("address1_line3")) ? e.Attributes["address1_line3"].ToString() : "");
                string lAddress = (lAddress1_Line1 + (string.IsNullOrEmpty(lAddress1_Line1) ? "" : " ") + lAddress1_Line2 + (string.IsNullOrEmpty(lAddress1_Line2) ? "" : " ") + lAddress1_Line3).Trim();
                string lCity = ((e.Attributes.Contains("address1_city")) ? e.Attributes["address1_city"].ToString() : "");
                string lCountry = ((e.Attributes.Contains("address1_country")) ? e.Attributes["address1_country"].ToString() : "");

                if (e.Attributes.Contains("address1_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone1", e.Attributes["address1_telephone1"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address1_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone2", e.Attributes["address1_telephone2"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address1_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address1_telephone3", e.Attributes["address1_telephone3"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone1", e.Attributes["address2_telephone1"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone2", e.Attributes["address2_telephone2"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address2_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address2_telephone3", e.Attributes["address2_telephone3"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address3_telephone1")) TryAddDatasourceRecord(e.LogicalName, "address3_telephone1", e.Attributes["address3_telephone1"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address3_telephone2")) TryAddDatasourceRecord(e.LogicalName, "address3_telephone2", e.Attributes["address3_telephone2"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("address3_telephone3")) TryAddDatasourceRecord(e.LogicalName, "address3_telephone3", e.Attributes["address3_telephone3"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("mobilephone")) TryAddDatasourceRecord(e.LogicalName, "mobilephone", e.Attributes["mobilephone"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone1")) TryAddDatasourceRecord(e.LogicalName, "telephone1", e.Attributes["telephone1"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone2")) TryAddDatasourceRecord(e.LogicalName, "telephone2", e.Attributes["telephone2"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
                if (e.Attributes.Contains("telephone3")) TryAddDatasourceRecord(e.LogicalName, "telephone3", e.Attributes["telephone3"].ToString(), lLeadId, lDisplayName, lPopupUriString, lCompany, lEMail, lAddress, lCity, lCountry, aList);
            }
            // A short page marks leads as done, which ends the whole import once accounts and
            // contacts are finished.
            mLeadsIndex += results.Entities.Count;
            if (results.Entities.Count < 100)
            {
                //Last records
                mLeadsDone = true;
            }
        }

        /// <summary>
        /// Adds one row only when aPhoneNumber is neither null nor empty. The first seven values
        /// line up with the first seven fields declared in CreateDatasourceFields, and position 6
        /// is always empty here. When DatasourceVersion is exactly the string "2", five more values
        /// follow for organization, email, address, city and country, so a row has either 7 or 12
        /// columns.
        /// </summary>
        protected void TryAddDatasourceRecord(string aBaseType, string aPhoneLabel, string aPhoneNumber, string aIdentifier, string aDisplayName, string aPopupUri, string aCompany, string aEmail, string aAddress, string aCity, string aCountry, List<string[]> aList)
        {
            if (!string.IsNullOrEmpty(aPhoneNumber))
            {
                List<string> lList = new List<string>();
                // Only the identifier and the display name are guarded against null. The other
                // values must arrive non-null because of the Trim below, and the callers pass
                // empty strings for missing attributes.
                lList.Add(aIdentifier ?? "");
                lList.Add(aDisplayName ?? "");
                lList.Add(aBaseType);
                lList.Add(aPhoneNumber);
                lList.Add(aPhoneLabel);
                lList.Add(aPopupUri);
                lList.Add("");
                // An exact string comparison: "2" adds the extra columns, and any other value,
                // including null, leaves rows at seven columns.
                if (mSettings.DatasourceVersion == "2")
                {
                    lList.Add(aCompany);
                    lList.Add(aEmail);
                    lList.Add(aAddress);
                    lList.Add(aCity);
                    lList.Add(aCountry);
                }
                // Every value is trimmed, so a phone number made only of spaces still produces a
                // row, but with an empty number.
                aList.Add(lList.Select(d => d.Trim()).ToArray());
            }
        }

        /// <summary>
        /// The order of these calls sets the column positions that TryAddDatasourceRecord fills, so
        /// adding or reordering fields here must be matched there. The field list is always these
        /// twelve, whatever the version setting.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.datasource_string, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.ds_displayname, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.datasource_string, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.ds_phonenumber, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.datasource_string, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.datasource_uri, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "RelatedAccountId", FieldLabel = "RelatedAccountId", FieldType = TDatasourceFieldTypeEnum.datasource_string, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.ds_organization, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.ds_email, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.ds_address, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.ds_city, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.ds_country, Disabled = false });
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base class is initialized first, and only then are the Dynamics-specific
            // settings parsed from the same JSON.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // A JSON literal null yields null and is rejected below; malformed JSON makes the
            // deserializer throw before any check runs.
            mSettings = JsonConvert.DeserializeObject<Dynamics365DatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null) throw new Exception("Invalid Dynamics365 settings.");
            if (string.IsNullOrEmpty(mSettings.UserName)) throw new ArgumentException("Missing UserName");
            if (string.IsNullOrEmpty(mSettings.Password)) throw new ArgumentException("Missing Password");
            // The service URL must be an absolute URI, because it is also the source of the
            // derived popup domain below.
            if (string.IsNullOrEmpty(mSettings.ServiceUrl) || !Uri.IsWellFormedUriString(mSettings.ServiceUrl, UriKind.Absolute)) throw new ArgumentException("Missing or invalid ServiceUrl");

            // When no popup domain is configured, it is derived from the service URL. The scheme
            // and port are kept, every "api." in the host is removed, and the path and query are
            // dropped. For example, host "org.api.example" becomes "org.example".
            if (string.IsNullOrEmpty(mSettings.PopupDomainUri))
            {
                UriBuilder domainUri = new UriBuilder(mSettings.ServiceUrl);
                domainUri.Host = domainUri.Host.Replace("api.", "");
                domainUri.Path = "";
                domainUri.Query = "";

                mSettings.PopupDomainUri = domainUri.Uri.AbsoluteUri;
            }

            // This assignment is process-wide and limits later ServicePointManager connections in
            // the process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // User name and password are quoted so that a semicolon or equals sign inside them
            // cannot split the connection string; the URL is inserted as it is.
            string conn = $@"AuthType=OAuth;Username={QuoteConnectionValue(mSettings.UserName)}; Password={QuoteConnectionValue(mSettings.Password)};Url={mSettings.ServiceUrl}";
            // LoginPrompt=Never stops any interactive sign-in, so a failed login shows up only as
            // the missing proxies checked below.
            conn += ";AppId=00000000-0000-0000-0000-000000000000; RedirectUri=app://00000000-0000-0000-0000-000000000000;LoginPrompt=Never";

            // The web proxy client is used when present, with the older service proxy as the
            // fallback. When neither exists the sign-in has failed, and mService stays null.
            CrmServiceClient service = new CrmServiceClient(conn);
            if (service.OrganizationWebProxyClient != null)
            {
                FireLogEvent(TDatasourceLogLevelEnum.debug, "Dynamics365 CrmServiceClient found OrganizationWebProxyClient");
                mService = service.OrganizationWebProxyClient;
            }
            else if (service.OrganizationServiceProxy != null)
            {
                FireLogEvent(TDatasourceLogLevelEnum.debug, "Dynamics365 CrmServiceClient found no OrganizationWebProxyClient. Using OrganizationServiceProxy");
                mService = service.OrganizationServiceProxy;
            }
            else
            {
                // The service's last error goes only into the debug log; the thrown exception
                // carries a fixed message.
                if (string.IsNullOrEmpty(service.LastCrmError)) FireLogEvent(TDatasourceLogLevelEnum.debug, "Dynamics365 unable to sign in");
                else FireLogEvent(TDatasourceLogLevelEnum.debug, "Dynamics365 unable to sign in. LastError=" + service.LastCrmError);
                throw new Exception("Unable to sign in");
            }
        }

        /// <summary>
        /// Wraps a value in double quotes and doubles any quotes inside it, so ab"c becomes
        /// "ab""c". A null value becomes an empty quoted string.
        /// </summary>
        private static string QuoteConnectionValue(string aValue)
        {
            return "\"" + (aValue ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
