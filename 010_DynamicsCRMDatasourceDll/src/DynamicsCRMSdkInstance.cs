/*
 * Connects to a Dynamics CRM organization service with a user name and password, reads account,
 * contact and lead rows, and turns each row into a quoted comma-separated line. EnterCredentials
 * must run first, because it stores the service proxy that every query uses. GetRecordsList and
 * GetCommaTextRecords both go through getRecords. getRecords totals the three entities for
 * progress, emits a header row, and then pages through each entity in turn until the requested
 * number of rows is reached. Every entity is mapped onto the same fixed record shape, and logging
 * and progress go out through the two events.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DynamicsCRMDatasourceDll
{
    class DynamicsCRMSdkInstance
    {
        /// <summary>
        /// One output row shared by all three entities; dynamicsCrmExportRecordsToString writes the
        /// fields in the order the properties are declared here.
        /// </summary>
        public class DynamicsCRMSExportRecord
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Info { get; set; }
            public string Phone1 { get; set; }
            public string Phone2 { get; set; }
            public string Phone3 { get; set; }
            public string Phone4 { get; set; }
            public string Phone5 { get; set; }
            public string Phone6 { get; set; }
            public string Phone7 { get; set; }
            public string Phone8 { get; set; }
            public string Phone9 { get; set; }
            public string Phone10 { get; set; }
            public string Phone11 { get; set; }
            public string Phone12 { get; set; }
            public string Phone13 { get; set; }
            public string Phone14 { get; set; }
            public string Entity { get; set; }
        }

        /// <summary>
        /// Member names are used verbatim through ToString as the entity name of the query and as
        /// the Entity column text, so renaming a member changes both.
        /// </summary>
        enum EntityName
        {
            account,
            contact,
            lead
        }

        /// <summary>
        /// Holds one code per DynamicsCRMSExportRecord property, 18 in all, and becomes the
        /// optional second output row when IncludeMap is set.
        /// </summary>
        readonly String[] fieldMap = new string[]
        {
            "C","C","C","S","S","S","S","S","S","S","S","S","S","S","S","S","S","C"
        };

        /// <summary>
        /// Attributes requested for accounts; getEntityRecords reads them by literal name, so both
        /// places must change together.
        /// </summary>
        readonly String[] accountColumns = new string[]
        {
            "accountid", "accountnumber", "name", "address1_fax", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_fax", "address2_telephone1", "address2_telephone2", "address2_telephone3", "telephone1", "telephone2", "telephone3", "fax"
        };

        /// <summary>
        /// The 16 contact attributes fill Id, Name and Phone1 to Phone14; getEntityRecords reads
        /// them by literal name.
        /// </summary>
        readonly String[] contactColumns = new string[]
        {
            "contactid", "fullname", "address1_fax", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_fax", "address2_telephone1", "address2_telephone2", "address2_telephone3", "assistantphone", "mobilephone", "telephone1", "telephone2", "telephone3", "fax"
        };

        /// <summary>
        /// getEntityRecords reads lead attributes from this array by index, so their order decides
        /// where each one lands: index 0 is Id, index 1 is Name, and indexes 2 to 14 become Phone1
        /// to Phone13.
        /// </summary>
        readonly String[] leadColumns = new string[]
        {
            "leadid", "fullname", "address1_fax", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_fax", "address2_telephone1", "address2_telephone2", "address2_telephone3", "mobilephone", "telephone1", "telephone2", "telephone3", "fax"
        };

        /// <summary>
        /// Null until EnterCredentials succeeds; before that every query throws and is caught, so
        /// getRecords yields only the header rows.
        /// </summary>
        IOrganizationService _service = null;
        /// <summary>
        /// Sum of the three entity totals from the latest getRecords call, used as the denominator
        /// of every progress event.
        /// </summary>
        int _totalRecords;

        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        /// <summary>
        /// Builds a proxy for the given URL with user-name credentials and keeps it for later
        /// queries. Returns false and logs the message when the URL is not a valid absolute URI or
        /// the proxy constructor throws.
        /// </summary>
        public bool EnterCredentials(String Username, String Password, String DynamicsCRMOrganisationServiceUrl)
        {
            bool result = false;

            try
            {
                // The password is kept out of the log line.
                FireLog("Username: " + Username + ", DynamicsCRMOrganisationServiceUrl: " + DynamicsCRMOrganisationServiceUrl);

                Uri serviceUri = new Uri(DynamicsCRMOrganisationServiceUrl);
                var clientCred = new System.ServiceModel.Description.ClientCredentials();

                clientCred.UserName.UserName = Username;
                clientCred.UserName.Password = Password;

                OrganizationServiceProxy organizationServiceProxy = new OrganizationServiceProxy(serviceUri, null, clientCred, null);

                if (organizationServiceProxy != null)
                {
                    _service = organizationServiceProxy;
                    FireLog("OrganizationService initiated");

                    result = true;
                }
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                result = false;
            }
            
            return result;
        }

        /// <summary>
        /// Rows without the type-code row, fetched 1000 per page. Returns null after logging when
        /// getRecords throws, and passes on the null it returns when a later page failed.
        /// </summary>
        public List<String> GetRecordsList(int Count)
        {
            List<String> list;
            try
            {
                list = getRecords(Count, 1000, false);
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            return list;
        }

        /// <summary>
        /// Flattens each record into one quoted line. Unset properties are null and become empty
        /// quoted fields, for example Phone13 and Phone14 of an account, so every line has all 18
        /// fields.
        /// </summary>
        List<String> dynamicsCrmExportRecordsToString(List<DynamicsCRMSExportRecord> records)
        {
            List<String> result = new List<String>();

            foreach (DynamicsCRMSExportRecord record in records)
            {
                List<String> values = new List<string>();
                values.Add(record.Id);
                values.Add(record.Name);
                values.Add(record.Info);
                values.Add(record.Phone1);
                values.Add(record.Phone2);
                values.Add(record.Phone3);
                values.Add(record.Phone4);
                values.Add(record.Phone5);
                values.Add(record.Phone6);
                values.Add(record.Phone7);
                values.Add(record.Phone8);
                values.Add(record.Phone9);
                values.Add(record.Phone10);
                values.Add(record.Phone11);
                values.Add(record.Phone12);
                values.Add(record.Phone13);
                values.Add(record.Phone14);
                values.Add(record.Entity);
                result.Add(listToCommaText(values));
            }

            return result;
        }

        /// <summary>
        /// Same rows as GetRecordsList, plus the type-code row, fetched 50 per page and joined into
        /// a single string.
        /// </summary>
        public String GetCommaTextRecords(int Count)
        {
            List<String> list;
            try
            {
                list = getRecords(Count, 50, true);
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }
            // Every row is quoted a second time as it is joined, so inner quotes are doubled
            // again. Null means a later page failed.
            return list == null ? null : listToCommaText(list);
        }

        /// <summary>
        /// Header row built from the record type's property names by reflection, so adding a
        /// property adds a header column too.
        /// </summary>
        String getFieldLabels()
        {
            List<String> result = new List<string>();

            foreach (System.Reflection.PropertyInfo property in (new DynamicsCRMSExportRecord()).GetType().GetProperties())
            {
                result.Add(property.Name);
            }

            return listToCommaText(result);
        }

        /// <summary>
        /// Quotes the codes in fieldMap the same way as data fields.
        /// </summary>
        String getFieldMap()
        {
            List<String> result = new List<string>();

            foreach (String code in fieldMap)
            {
                result.Add(code);
            }

            return listToCommaText(result);
        }

        /// <summary>
        /// Output order is header, optional field-type row, then account, contact and lead rows. A
        /// failure on an entity's first page is logged and skipped, and the rest still run; a
        /// failure on a later page makes the result null.
        /// </summary>
        List<String> getRecords(int Requested, int PageSize, bool IncludeMap)
        {
            List<String> result = new List<string>();

            // Entity Count
            _totalRecords = TotalEntitiesCount();

            // The total is fetched before any rows so that progress events have a denominator. It
            // is the full server count, not Requested.
            FireLog("Total records: " + _totalRecords);


            result.Add(getFieldLabels());

            if(IncludeMap)
            {
                result.Add(getFieldMap());
            }

            // Account
            int Count = 0;
            // Count holds the rows already taken and is passed on, so Requested caps the total
            // across entities, not each entity. Example: with Requested 120 and 100 accounts,
            // Count becomes 100, the contact query stops after 20 contacts, and leads are not
            // read.
            try
            {
                List<DynamicsCRMSExportRecord> accountList = getEntityRecords(EntityName.account, Count, Requested, PageSize, IncludeMap);
                if (accountList != null)
                {
                    result.AddRange(dynamicsCrmExportRecordsToString(accountList));
                }
                else
                    return null;

                Count += accountList.Count;
            }
            catch
            {
                // An exception here comes from this entity's first page, because later pages
                // return null instead. Count stays unchanged, so the next entity can still fill
                // the quota.
                FireLog("Exception when reading accounts. Perhaps the user does not have privileges to view accounts.");
            }
            
            
            // Contacts are read only while the quota is still open; leads below follow the same
            // rule.
            if (Count < Requested)
            {
                // Contact
                try
                {
                    List<DynamicsCRMSExportRecord> contactList = getEntityRecords(EntityName.contact, Count, Requested, PageSize, IncludeMap);

                    if (contactList != null)
                    {
                        result.AddRange(dynamicsCrmExportRecordsToString(contactList));
                    }
                    else
                        return null;

                    Count += contactList.Count;
                }
                catch
                {
                    FireLog("Exception when reading contacts. Perhaps the user does not have privileges to view contacts.");
                }
                
            }

            if (Count < Requested)
            {
                // Lead
                try
                {
                    List<DynamicsCRMSExportRecord> leadList = getEntityRecords(EntityName.lead, Count, Requested, PageSize, IncludeMap);

                    if (leadList != null)
                    {
                        result.AddRange(dynamicsCrmExportRecordsToString(leadList));
                    }
                    else
                        return null;

                    Count += leadList.Count;
                }
                catch
                {
                    FireLog("Exception when reading leads. Perhaps the user does not have privileges to view leads.");
                }
            }
            
            return result;
        }

        /// <summary>
        /// Asks for one row per entity with ReturnTotalRecordCount set and sums the totals the
        /// server reports. An entity whose query throws simply adds nothing to the sum.
        /// </summary>
        int TotalEntitiesCount()
        {
            int totalRecords = 0;

            try
            {
                QueryExpression pagedQueryExpressionAcc = CreatePagedQueryExpression(EntityName.account, 1);
                EntityCollection collectionAcc = _service.RetrieveMultiple(pagedQueryExpressionAcc);
                totalRecords += collectionAcc.TotalRecordCount;
            }
            catch
            {
            }

            try
            {
                QueryExpression pagedQueryExpressionCon = CreatePagedQueryExpression(EntityName.contact, 1);
                EntityCollection collectionCon = _service.RetrieveMultiple(pagedQueryExpressionCon);
                totalRecords += collectionCon.TotalRecordCount;
            }
            catch
            {
            }

            try
            {
                QueryExpression pagedQueryExpressionLead = CreatePagedQueryExpression(EntityName.lead, 1);
                EntityCollection collectionLead = _service.RetrieveMultiple(pagedQueryExpressionLead);
                totalRecords += collectionLead.TotalRecordCount;
            }
            catch
            {
            }

            return totalRecords;
        }

        /// <summary>
        /// Starts at page 1 with the given page size and asks for the total count. The column set
        /// comes from the array matching the entity, and the entity name is the enum member's text.
        /// </summary>
        QueryExpression CreatePagedQueryExpression(EntityName Entity, int InstancePerPage) 
        {
            QueryExpression pagedQueryExpression = new QueryExpression();
            pagedQueryExpression.PageInfo = new PagingInfo();
            pagedQueryExpression.PageInfo.PageNumber = 1;
            pagedQueryExpression.PageInfo.Count = InstancePerPage;
            pagedQueryExpression.PageInfo.ReturnTotalRecordCount = true;
            pagedQueryExpression.EntityName = Entity.ToString();
            pagedQueryExpression.ColumnSet = new ColumnSet();
            switch (Entity)
            {
                case EntityName.account:
                    pagedQueryExpression.ColumnSet.AddColumns(accountColumns);
                    break;

                case EntityName.contact:
                    pagedQueryExpression.ColumnSet.AddColumns(contactColumns);
                    break;

                case EntityName.lead:
                    pagedQueryExpression.ColumnSet.AddColumns(leadColumns);
                    break;
            }

            return pagedQueryExpression;
        }

        /// <summary>
        /// Pages through one entity and maps each returned row to a record until the server reports
        /// no more rows or Count reaches Requested. Count arrives as the rows already taken by
        /// earlier entities and is advanced only locally, so the caller must add the returned
        /// list's size itself. A first-page failure is not caught here and reaches getRecords.
        /// </summary>
        List<DynamicsCRMSExportRecord> getEntityRecords(EntityName Entity, int Count, int Requested, int PageSize, bool IncludeMap)
        {
            List<DynamicsCRMSExportRecord> result = new List<DynamicsCRMSExportRecord>();

            QueryExpression pagedQueryExpression = CreatePagedQueryExpression(Entity, PageSize);

            EntityCollection collection = new EntityCollection();

            FireLog("Start EntityCollection loop");

            while (true)
            {
                
                // The paging cookie from the previous page is sent with the next page number so
                // the server continues where it stopped. A later page that fails returns null, so
                // the caller does not take this entity's rows as complete.
                try
                {
                    collection = _service.RetrieveMultiple(pagedQueryExpression);
                }
                catch (Exception ex) when (pagedQueryExpression.PageInfo.PageNumber > 1)
                {
                    FireLog(ex.Message);
                    return null;
                }

                if(collection.Entities != null)
                {
                    FireLog("PageNumber=" + pagedQueryExpression.PageInfo.PageNumber + ", PageSize=" + pagedQueryExpression.PageInfo.Count + ", PageEntitiesCount=" + collection.Entities.Count + ", TotalRecordCount=" + collection.TotalRecordCount);

                    foreach (Entity et in collection.Entities)
                    {
                        DynamicsCRMSExportRecord record = new DynamicsCRMSExportRecord();

                        // Each branch copies attributes into the shared shape; attributes the
                        // entity lacks become empty strings through entityAttributeAsString.
                        switch (Entity)
                        {
                            case EntityName.account:
                                record.Id = entityAttributeAsString(et, "accountid");
                                record.Name = entityAttributeAsString(et, "name");
                                // Only accounts fill Info; contact and lead rows leave it null,
                                // and it is written as an empty field.
                                record.Info = entityAttributeAsString(et, "accountnumber");
                                record.Phone1 = entityAttributeAsString(et, "address1_fax");
                                record.Phone2 = entityAttributeAsString(et, "address1_telephone1");
                                record.Phone3 = entityAttributeAsString(et, "address1_telephone2");
                                record.Phone4 = entityAttributeAsString(et, "address1_telephone3");
                                record.Phone5 = entityAttributeAsString(et, "address2_fax");
                                record.Phone6 = entityAttributeAsString(et, "address2_telephone1");
                                record.Phone7 = entityAttributeAsString(et, "address2_telephone2");
                                record.Phone8 = entityAttributeAsString(et, "address2_telephone3");
                                record.Phone9 = entityAttributeAsString(et, "telephone1");
                                record.Phone10 = entityAttributeAsString(et, "telephone2");
                                record.Phone11 = entityAttributeAsString(et, "telephone3");
                                record.Phone12 = entityAttributeAsString(et, "fax");
                                record.Entity = Entity.ToString();
                                break;

                            case EntityName.contact:
                                record.Id = entityAttributeAsString(et, "contactid");
                                record.Name = entityAttributeAsString(et, "fullname");
                                record.Phone1 = entityAttributeAsString(et, "address1_fax");
                                record.Phone2 = entityAttributeAsString(et, "address1_telephone1");
                                record.Phone3 = entityAttributeAsString(et, "address1_telephone2");
                                record.Phone4 = entityAttributeAsString(et, "address1_telephone3");
                                record.Phone5 = entityAttributeAsString(et, "address2_fax");
                                record.Phone6 = entityAttributeAsString(et, "address2_telephone1");
                                record.Phone7 = entityAttributeAsString(et, "address2_telephone2");
                                record.Phone8 = entityAttributeAsString(et, "address2_telephone3");
                                record.Phone9 = entityAttributeAsString(et, "assistantphone");
                                record.Phone10 = entityAttributeAsString(et, "mobilephone");
                                record.Phone11 = entityAttributeAsString(et, "telephone1");
                                record.Phone12 = entityAttributeAsString(et, "telephone2");
                                record.Phone13 = entityAttributeAsString(et, "telephone3");
                                record.Phone14 = entityAttributeAsString(et, "fax");
                                record.Entity = Entity.ToString();
                                break;

                            case EntityName.lead:
                                record.Id = entityAttributeAsString(et, leadColumns[0]);
                                record.Name = entityAttributeAsString(et, leadColumns[1]);
                                record.Phone1 = entityAttributeAsString(et, leadColumns[2]);
                                record.Phone2 = entityAttributeAsString(et, leadColumns[3]);
                                record.Phone3 = entityAttributeAsString(et, leadColumns[4]);
                                record.Phone4 = entityAttributeAsString(et, leadColumns[5]);
                                record.Phone5 = entityAttributeAsString(et, leadColumns[6]);
                                record.Phone6 = entityAttributeAsString(et, leadColumns[7]);
                                record.Phone7 = entityAttributeAsString(et, leadColumns[8]);
                                record.Phone8 = entityAttributeAsString(et, leadColumns[9]);
                                record.Phone9 = entityAttributeAsString(et, leadColumns[10]);
                                record.Phone10 = entityAttributeAsString(et, leadColumns[11]);
                                record.Phone11 = entityAttributeAsString(et, leadColumns[12]);
                                record.Phone12 = entityAttributeAsString(et, leadColumns[13]);
                                // The lead's fax lands in Phone13, and Phone14 stays null for
                                // leads.
                                record.Phone13 = entityAttributeAsString(et, leadColumns[14]);
                                record.Entity = Entity.ToString();
                                break;
                        }

                        FireLog("Add " + Entity.ToString() + ": " + record.Id + ", " + record.Name);

                        result.Add(record);

                        // Count is pre-incremented, so progress reports the running total across
                        // entities. Example: the 1000th row overall fires an event even if it is
                        // only the 200th contact.
                        FireProgress(++Count, _totalRecords, false);

                        // Stops mid-page and drops the rest of that page. The check below then
                        // ends the loop, because Count is no longer below Requested.
                        if (Count >= Requested)
                        {
                            break;
                        }
                    }

                    // The next page is requested only while the server reports more rows and the
                    // quota is still open.
                    if (collection.MoreRecords && Count < Requested)
                    {
                        pagedQueryExpression.PageInfo.PageNumber++;
                        pagedQueryExpression.PageInfo.PagingCookie = collection.PagingCookie;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // Forced final event, so the last count is reported even when it is not a multiple of
            // 1000.
            FireProgress(Count, _totalRecords, true);

            return result;
        }

        /// <summary>
        /// Wraps every field in quotes and doubles embedded quotes, so a"b becomes "a""b". A null
        /// value becomes "", which makes null and empty values identical in the output.
        /// </summary>
        String listToCommaText(List<String> record)
        {
            List<String> newList = new List<String>();

            foreach (String value in record)
            {
                if (value != null)
                {
                    newList.Add("\"" + value.Replace("\"", "\"\"") + "\"");
                }
                else
                    newList.Add("\"\"");
            }

            return String.Join(",", newList);
        }
        
        /// <summary>
        /// Returns the attribute's ToString text when the returned entity contains it, and an empty
        /// string otherwise.
        /// </summary>
        String entityAttributeAsString(Entity et, String Property)
        {
            if (et.Attributes.Contains(Property))
                return et.Attributes[Property].ToString();
            else
                return "";
        }

        /// <summary>
        /// Prefixes every message with the class tag. Exceptions from handlers are swallowed, so a
        /// failing log handler cannot interrupt an export.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                    OnLog("[DynamicsCRMSdkInstance]: " + Log);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises progress only on multiples of 1000 or when Force is set, and swallows handler
        /// exceptions. Example: counts 999, 1000 and 1001 fire only at 1000.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount, bool Force)
        {
            try
            {
                if ((ExportIndex % 1000 == 0) | Force)
                {
                    if (OnProgress != null)
                        OnProgress(ExportIndex, RecordCount);
                }
            }
            catch
            {
            }
        }
    }
}
