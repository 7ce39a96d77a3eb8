/*
 * Talks to a SOAP telephone-book API and turns its entries into quoted comma-separated lines.
 * Connect must run first, since it creates the proxy and credentials that every page request
 * reuses; without it the later calls fail with an exception, which DownloadData and
 * GetCommaTextRecords catch and log. Both data paths page through RelationGetTelephoneBook_V2
 * fifty entries at a time, map each active entry to a twelve-field PerfectViewOnlineExportRecord,
 * and render records with listToCommaText. WriteToFile streams every page to a file, while
 * getRecords collects records in memory up to a requested count. Log messages get a class prefix,
 * and progress is throttled to multiples of 100 unless forced.
 */
using PerfectViewOnlineDatasourceDll.api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace PerfectViewOnlineDatasourceDll
{
    class PerfectViewOnlineInstance
    {
        /// <summary>
        /// Flat output row; its property names form the header line, and
        /// perfectViewOnlineExportRecordToString writes the values in this same order.
        /// </summary>
        public class PerfectViewOnlineExportRecord
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Info { get; set; }
            public string ComFax { get; set; }
            public string ComMobile { get; set; }
            public string ComPhone { get; set; }
            public string ConFax { get; set; }
            public string ConMobile { get; set; }
            public string ConPhone { get; set; }
            public string EmpFax { get; set; }
            public string EmpMobile { get; set; }
            public string EmpPhone { get; set; }
        }

        private const string _applicationApiUrl = "https://api.perfectview.nl/V1/perfectview.asmx";
        private const string _applicationBaseUrl = "https://online.perfectview.nl";
        /// <summary>
        /// Both are set only by Connect and reused by every later API call on this instance.
        /// </summary>
        private PerfectView _pvApi;
        private ApiCredentials _pvApiCredentials;

        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        /// <summary>
        /// One entry per export field, twelve in all, in the same order as the record's properties;
        /// getRecords sends it as a second row when asked.
        /// </summary>
        private readonly string[] fieldMap =
        {
            "C",
            "C",
            "C",
            "S", "S", "S", "S", "S", "S", "S", "S", "S"
        };

        public bool Connect(string ApiKey, string DatabaseId, string UserId, string ApiUrl)
        {
            try
            {
                FireLog("Connecting to PerfectView Production API");

                _pvApi = new api.PerfectView();
                // A null or empty ApiUrl falls back to the built-in endpoint.
                _pvApi.Url = String.IsNullOrEmpty(ApiUrl) ? _applicationApiUrl : ApiUrl;
                _pvApiCredentials = new api.ApiCredentials();
                // The Guid constructor throws FormatException on empty or malformed text; the
                // catch below turns that into a false return.
                _pvApiCredentials.ApiKey = new Guid(ApiKey);
                _pvApiCredentials.DatabaseId = new Guid(DatabaseId);
                _pvApiCredentials.UserId = new Guid(UserId);

                // ApiGetVersion is called only as a round trip that proves the endpoint and
                // credentials are accepted.
                ApiGetVersionResult ver = _pvApi.ApiGetVersion(_pvApiCredentials);
                if (!ver.Result.Succeeded)
                {
                    LogApiResult("ApiGetVersion", ver);
                    return false;
                }
            }
            catch (Exception ex)
            {
                FireLog("Exception while connecting to PerfectView Production API: " + ex.Message);
                return false;
            }

            FireLog("Connected to PerfectView Production API");
            return true;
        }

        public bool DownloadData(string FileName)
        {
            bool result = false;
            FireLog("Download data");
            try
            {
                // Any exception from paging or file I/O is logged and yields false, so a partly
                // written file may remain.
                result = WriteToFile(FileName);
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
            }

            return result;
        }

        public string GetCommaTextRecords(int Count)
        {
            FireLog("GetCommaTextRecords(" + Count + ")");

            List<string> records;
            try
            {
                // Includes the field-map row after the header.
                records = getRecords(Count, true);
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            // Each element is already a complete quoted line, so it is quoted again and joined
            // with commas: the line "Id","Name" becomes """Id"",""Name""" and the whole result is
            // one comma-separated line.
            return listToCommaText(records);
        }

        private string getFieldLabels()
        {
            FireLog("getFieldLabels()");
            var labels = new List<string>();
            // Header labels come from reflection over the record's properties.
            var props = typeof(PerfectViewOnlineExportRecord).GetProperties();
            foreach (var prop in props)
            {
                labels.Add(prop.Name);
            }

            return listToCommaText(labels);
        }

        private string getFieldMap()
        {
            FireLog("getFieldMap()");
            List<string> emap = new List<string>();
            foreach (string item in fieldMap)
            {
                emap.Add(item);
            }
            return listToCommaText(emap);
        }

        private PerfectViewOnlineExportRecord TelephoneBookEntryToRecord(TelephoneBookEntry pvEntry)
        {
            // Stays null for inactive relations, and callers skip null results.
            PerfectViewOnlineExportRecord record = null;

            if (pvEntry.relation.IsInactive == false)
            {
                var numbers = pvEntry.TelephoneNumbers;
                FireLog("TelephoneBookEntryToRecord() relation=" + pvEntry.relation.Id.ToString() + ", phonenumbers=" + numbers.Count());
                record = new PerfectViewOnlineExportRecord
                {
                    Id = pvEntry.relation.Id.ToString(),
                    Name = pvEntry.relation.DisplayName,
                    Info = pvEntry.relation.Info
                };

                // Becomes false when any number has Type "Relationship"; then the relation's name
                // is shown in the record name and the COM_ fields stay empty.
                var separateEmployeeRecord = true; // default is to create a separate record

                // Separate relations into seperate datasource records. if one of the telephone numbers is a relation telephone.
                foreach (var pvTelephoneNumber in numbers)
                {
                    if (pvTelephoneNumber.Type == "Relationship")
                    {
                        // one of the numbers originates from a relation
                        // so add that relation's name to name 
                        // and do not create a separate record
                        separateEmployeeRecord = false;
                        // Only the first such number is used, e.g. DisplayName "Sales" with number
                        // name "Main" gives "Sales (Main)".
                        record.Name = record.Name + " (" + pvTelephoneNumber.Name + ")";
                        break;
                    }
                }

                // If two numbers share a field code, the later one overwrites the earlier value.
                foreach (var pvTelephoneNumber in numbers)
                {
                    switch (pvTelephoneNumber.Field)
                    {
                        case "COM_phone":
                            if (separateEmployeeRecord)
                            {
                                record.ComPhone = pvTelephoneNumber.Value;
                            }
                            break;
                        case "COM_fax":
                            if (separateEmployeeRecord)
                            {
                                record.ComFax = pvTelephoneNumber.Value;
                            }
                            break;
                        case "COM_mobile":
                            if (separateEmployeeRecord)
                            {
                                record.ComMobile = pvTelephoneNumber.Value;
                            }
                            break;
                        case "CON_phone":
                            record.ConPhone = pvTelephoneNumber.Value;
                            break;
                        case "CON_fax":
                            record.ConFax = pvTelephoneNumber.Value;
                            break;
                        case "CON_mobile":
                            record.ConMobile = pvTelephoneNumber.Value;
                            break;
                        case "EMP_phone":
                            record.EmpPhone = pvTelephoneNumber.Value;
                            break;
                        case "EMP_fax":
                            record.EmpFax = pvTelephoneNumber.Value;
                            break;
                        case "EMP_mobile":
                            record.EmpMobile = pvTelephoneNumber.Value;
                            break;
                        default:
                            // Unknown field codes are logged and dropped, so they never reach the
                            // output.
                            FireLog("Phone number field \"" + pvTelephoneNumber.Field + "\" not implemented");
                            break;
                    }
                }
            }
            else
            {
                FireLog("TelephoneBookEntryToRecord() Inactive record");
            }

            return record;
        }

        private bool WriteToFile(string FileName)
        {
            // WriteAllLines creates or overwrites the file with the header, and each page is then
            // appended, so earlier contents are replaced.
            FireLog("WriteToFile \"" + FileName + "\"");

            List<string> records = new List<string>();

            // Write the header line
            records.Add(getFieldLabels());

            // Write out this header line to the file
            File.WriteAllLines(FileName, records);
            records.Clear();

            // Priming the pump
            short pageNr = 1;       // Start at page 1. Note: the 'first' page is actually 1, not 0
            short numberPerPage = 50;     // 50 entries per page
            bool noMoreData = false;         // denotes if there are more page segments to load
            int count = 0;

            // A page shorter than 50 marks the end; with exactly 100 entries, pages 1 and 2 are
            // full, page 3 comes back empty and the else branch stops the loop.
            while (noMoreData == false)
            {
                List<PerfectViewOnlineExportRecord> resultRecords = new List<PerfectViewOnlineExportRecord>();
                FireLog("API RelationGetTelephoneBook() page=" + pageNr + ", set=" + numberPerPage);
                var pvTelephoneBookResult = _pvApi.RelationGetTelephoneBook_V2(_pvApiCredentials, pageNr, numberPerPage);

                if (pvTelephoneBookResult.Result.Succeeded == true)
                {
                    var pvTelephoneBook = pvTelephoneBookResult.TelephoneBookEntries;
                    FireLog("TelephoneBookEntries count=" + (pvTelephoneBook != null ? pvTelephoneBook.Count() : 0));

                    if ((pvTelephoneBook != null) && (pvTelephoneBook.Count() > 0))
                    {
                        // Determine the end of the loop. If the number of entries returned is less than the request, then it must be the end
                        if (pvTelephoneBook.Count() < numberPerPage)
                        {
                            noMoreData = true;
                        }

                        foreach (var pvTelephoneBookEntry in pvTelephoneBook) // each Relation with multiple phonenumbers
                        {
                            // count rises only for active entries, so inactive ones leave it
                            // unchanged.
                            var record = TelephoneBookEntryToRecord(pvTelephoneBookEntry);
                            if (record != null)
                            {
                                count++;
                                FireLog("Add " + count + ": " + record.Id + ", " + record.Name);
                                resultRecords.Add(record);
                            }

                            // Fires only when count is a multiple of 100, including 0, so inactive
                            // entries before the first kept one also report progress.
                            FireProgress(count, -1, false); // this will raise the ProgressBar
                        }

                        // Do the Writing here (we don't want to write a single record every time)
                        records = perfectViewOnlineExportRecordToString(resultRecords);
                        // Writing once per page limits disk writes to one append per 50 entries.
                        File.AppendAllLines(FileName, records);
                        records.Clear();

                        pageNr++; // get and add next set
                    }
                    else
                    {
                        noMoreData = true;
                    }
                }
                else
                {
                    // An API failure leaves the loop with noMoreData still false, so the method
                    // returns false; pages already appended stay in the file.
                    LogApiResult("RelationGetTelephoneBook", pvTelephoneBookResult);
                    break;
                }
            } // while

            // True only when paging ended normally.
            return noMoreData;
        }

        /// <summary>
        /// Builds the header, the optional map row and up to Count data lines in memory, stopping
        /// at the end of the data or when Count records are collected.
        /// </summary>
        private List<string> getRecords(int Count, bool IncludeMap)
        {
            FireLog("Datasource Test getRecords(" + Count +","+IncludeMap.ToString() + ")");

            List<string> records = new List<string>();

            // Write the header line
            records.Add(getFieldLabels());

            if (IncludeMap)
            {
                records.Add(getFieldMap());
            }

            List<PerfectViewOnlineExportRecord> resultRecords = new List<PerfectViewOnlineExportRecord>();

            // Priming the pump
            short pageNr = 1;       // Start at page 1. Note: the 'first' page is actually 1, not 0
            short numberPerPage = 50;     // 50 entries per page
            bool noMoreData = false;         // denotes if there are more page segments to load
            int count = 0;
            bool countReached = false;

            while ((noMoreData == false) && (countReached == false))
            {
                FireLog("API RelationGetTelephoneBook() page=" + pageNr + ", set=" + numberPerPage);

                var pvTelephoneBookResult = _pvApi.RelationGetTelephoneBook_V2(_pvApiCredentials, pageNr, numberPerPage);

                if (pvTelephoneBookResult.Result.Succeeded == true)
                {
                    var pvTelephoneBook = pvTelephoneBookResult.TelephoneBookEntries;
                    FireLog("TelephoneBookEntries count=" + (pvTelephoneBook != null ? pvTelephoneBook.Count() : 0));

                    if ((pvTelephoneBook != null) && (pvTelephoneBook.Count() > 0))
                    {
                        // Determine the end of the loop. If the number of entries returned is less than the request, then it must be the end
                        if (pvTelephoneBook.Count()<numberPerPage)
                        {
                            noMoreData = true;
                        }

                        foreach (var pvTelephoneBookEntry in pvTelephoneBook) // each Relation with multiple phonenumbers
                        {
                            var record = TelephoneBookEntryToRecord(pvTelephoneBookEntry);
                            if (record != null)
                            {
                                count++;
                                FireLog("Add " + count + ": " + record.Id + ", " + record.Name);
                                resultRecords.Add(record);
                            }

                            FireProgress(count, -1, false); // this will raise the ProgressBar
                            // With Count 0 or less, the first entry already meets this test, so at
                            // most one record is returned.
                            if (count >= Count)
                            {
                                FireLog("requested records "+Count+" reached");
                                FireProgress(count, Count, true);
                                countReached = true;
                                // Leaving the inner loop still increments pageNr and fires the
                                // forced progress below, but countReached ends the outer loop.
                                break;
                            }
                        }

                        pageNr++; // get and add next set
                    }
                    else
                    {
                        noMoreData = true;
                    }
                }
                else
                {
                    LogApiResult("RelationGetTelephoneBook", pvTelephoneBookResult);
                    break;
                }
                // Forced once per page so clients see a final count even when it is not a multiple
                // of 100; an API failure skips it through the break above.
                FireProgress(count, count, true); // this will raise the ProgressBar
            }

            // Records gathered before an API failure are still returned.
            records.AddRange(perfectViewOnlineExportRecordToString(resultRecords));
            return records;
        }

        /// <summary>
        /// Both the version result and the telephone-book result are passed here, so both are
        /// accepted as this type.
        /// </summary>
        private void LogApiResult(string Method, PvApiResultOfObject ApiResult)
        {
            FireLog(Method + " method failed: Number=" + ApiResult.Result.Number + ", Code=" + ApiResult.Result.Code + ", Description=\"" + ApiResult.Result.Description + "\"");
        }

        // Convert list of PerfectViewOnlineExportRecord to flattened list of lines
        private List<string> perfectViewOnlineExportRecordToString(List<PerfectViewOnlineExportRecord> records)
        {
            List<string> result = new List<string>();
            foreach (var item in records)
            {
                List<string> fields = new List<string>();

                fields.Add(item.Id);
                fields.Add(item.Name);
                fields.Add(item.Info);
                fields.Add(item.ComFax);
                fields.Add(item.ComMobile);
                fields.Add(item.ComPhone);
                fields.Add(item.ConFax);
                fields.Add(item.ConMobile);
                fields.Add(item.ConPhone);
                fields.Add(item.EmpFax);
                fields.Add(item.EmpMobile);
                fields.Add(item.EmpPhone);

                // Each record becomes one line, with null properties written as empty quoted
                // fields.
                result.Add(listToCommaText(fields));
            }

            return result;
        }

        /// <summary>
        /// Every field is wrapped in double quotes with inner quotes doubled, e.g. a"b becomes
        /// "a""b"; null becomes "", and an empty list gives an empty string.
        /// </summary>
        private string listToCommaText(List<string> record)
        {
            List<string> fields = new List<string>();

            foreach (var item in record)
            {
                if (item != null)
                {
                    fields.Add("\""+item.Replace("\"", "\"\"")+"\"");
                }
                else
                {
                    fields.Add("\"\"");
                }
            }

            return String.Join(",", fields);
        }

        // Event firing
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (this.OnLog != null)
                {
                    // The prefix lets the owner's combined log show which messages came from this
                    // worker.
                    this.OnLog("[PerfectViewOnlineInstance]: " + Log);
                }
            }
            catch
            {
                // Do nothing if notification fails
            }
        }

        protected virtual void FireProgress(int ExportIndex, int RecordCount, bool Force)
        {
            try
            {
                // Both sides of the non-short-circuit | are evaluated; e.g. index 200 fires, 150
                // fires only when Force is true, and with no subscriber nothing fires.
                if (((ExportIndex % 100)==0 | Force) && (this.OnProgress != null))
                {
                    this.OnProgress(ExportIndex, RecordCount);
                }
            }
            catch
            {
                // Do nothing if notification fails
            }
        }
    }
}
