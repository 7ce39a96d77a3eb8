/*
 * Talks to a GetConnector SOAP web service to page through the records of one named connector and
 * turn them into quoted, comma-separated text. Connect must succeed first: it stores the
 * credentials, creates and probes the proxy in _getconnector, and every later fetch goes through
 * SkipAndTake using that proxy and those credentials. SkipAndTake parses each XML page into
 * AfasProfit2014ExportRecord objects. WriteRecordsToFile pages through all records into a file,
 * while GetCommaTextRecords collects a limited preview through PreviewRecords. ListToCommaText
 * does all quoting, and log and progress go out through OnLog and OnProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using AfasOnlineDatasourceDll.nl.afasonline.profitweb;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;

namespace AfasProfit2014DatasourceDll
{
    class AfasProfit2014SoapInstance
    {
        private string _environmentId = "";
        private string _userId = "";
        private string _password = "";
       
    #region "Events"

        public event ProgressEventHandler OnProgress;
        protected virtual void FireLog(string Log)
        {
            try{
                if(OnLog != null){
                    OnLog("[AfasProfit2014SoapInstance]: " + Log);
                }
            }catch{
                //ignore errors, because can't log an error in a log....
            }
        }

        /// <summary>
        /// Throttles progress: only cumulative counts that are multiples of 1000 are reported
        /// unless Force is set. Exporting 2345 records therefore reports 1000 and 2000 from the
        /// loop, then 2345 of 2345 from the forced final call.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount, bool Force)
        {
            try
            {
                if(ExportIndex % 1000 == 0 || Force)
                {
                    if(OnProgress != null)
                    {
                        OnProgress(ExportIndex, RecordCount);
                    }

                }
            }
            catch
            {
                //ignore errors, because can't log an error in a log....
            }
        }
        
        public event LogEventHandler OnLog;
    #endregion
        
   
        /// <summary>
        /// Connector name sent with every GetDataWithOptions call. SkipAndTake also selects rows by
        /// an element of the same name under /AfasGetConnector.
        /// </summary>
        private const string _connector = "BravaLor";
          
        /// <summary>
        /// Gives all fields of a profit2014 ExportRecord, if new fields are added, they can be added to this map to show them
        /// </summary>
        private readonly string[] contactFields = new string[] {"Id", "AccountId", "Account.Name", "Name", "Department", "Email", "Salutation", "Title", "AssistantPhone", "Fax", "HomePhone", "MobilePhone", "OtherPhone", "Phone"};
        private readonly string[] accountFields = new string[] {"Id", "Name", "Fax", "Phone"};
        private readonly string[] leadFields = new string[] { "Id", "Name", "Company", "Fax", "MobilePhone", "Phone" };

        /// <summary>
        /// One entry per export column, in the order of AfasProfit2014ExportRecord's ten
        /// properties. GetCommaTextRecords sends it as the second row of a preview.
        /// </summary>
        private readonly string[] fieldMap = new string[]{"C","C","C","S","S","S","S","S","S","C"};

        /// <summary>
        /// Null until Connect succeeds, and reset to null whenever Connect or SkipAndTake catches
        /// an exception. WriteRecordsToFile checks it to tell a failure from the end of the data.
        /// </summary>
        private GetConnector _getconnector;

        #region "Public methods"
           /// <summary>
        /// Test connect using Getconnector with the credentials passed by Connect Tester
        /// </summary>
        /// <param name="server"></param>
        /// <param name="environmentId"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>        
        public bool Connect(string server, string environmentId, string userId, string password)
        {   
            _environmentId = environmentId;
            _userId = userId;
            _password = password;

            try
            {
                _getconnector = new GetConnector();
                _getconnector.Timeout = 600000; // = 600 seconds = 10 minutes (default value = 100 seconds)
                FireLog("Timeout set to: " + _getconnector.Timeout + " ms");

                // An empty server leaves whatever Url the GetConnector proxy already has.
                if (server != "")
                {
                    _getconnector.Url = "https://" + server + "/ProfitServices/GetConnector.asmx";
                }

                    
                _getconnector.Credentials = new NetworkCredential(_userId, _password);
                // A small probe request (skip 0, take 5). Its result is discarded; only whether it
                // throws decides the return value.
                _getconnector.GetDataWithOptions(_environmentId, _userId, _password, "", _connector, "", "<Options><Skip>0</Skip><Take>5</Take></Options>");
               

            }
            catch (SoapException err)
            {
                _getconnector = null;
                FireLog("SoapException message:" + err.Message);
                return false;
            }
            catch (Exception err)
            {
                _getconnector = null;
                FireLog("Exception message:" + err.Message);
                return false;
            }
            FireLog("Succesfully tested credentials with GetConnector");
            return true;

        }

        /// <summary>
        /// One output row. Info and Phone6 are never filled by SkipAndTake, so they come out as
        /// empty quoted fields. Adding a property changes the header from getFieldLabels, so
        /// AfasProfit2014ExportRecordsToString and fieldMap need the same column.
        /// </summary>
        public class AfasProfit2014ExportRecord
        {
            public string Id { set; get; }
            public string Name { set; get; }
            public string Info { set; get; }
            public string Phone1 { set; get; }
            public string Phone2 { set; get; }
            public string Phone3 { set; get; }
            public string Phone4 { set; get; }
            public string Phone5 { set; get; }
            public string Phone6 { set; get; }
            public string ExportType { set; get; }
        }

        /// <summary>
        /// Overwrites the file with a header line, then requests pages of 1000 and appends each
        /// one. A page shorter than 1000, a null page or a failed append ends the loop. The result
        /// becomes true after each successful append. It stays true when the next page is null
        /// because it held no rows, but turns false when the null came from a caught exception that
        /// cleared _getconnector. With 2000 records, two full pages are appended, the third request
        /// returns no rows, and the result is true.
        /// </summary>
        public bool WriteRecordsToFile(string FileName)
        {
            bool result = false;
            List<AfasProfit2014ExportRecord> records;
    
            List<string> lines = new List<string>();

            int take = 1000; //take 1000 records per request
            int skip = 0;
            int recordCount = 0;
            bool eof = false;

            /* write the field labels */
            try
            {
                lines.Add(getFieldLabels());
                FireLog("Created file: '" + FileName + "' with fieldlabels");
                File.WriteAllLines(FileName, lines);
            }
            catch (Exception err)
            {
                FireLog("Create file: '" + FileName + "' failed, Exception: " + err.Message);
                result = false;
            }

            while (!eof)
            {
                records = SkipAndTake(skip, take);
                skip = skip + take;

                if (records != null)
                {
                    if (records.Count < take)
                    {
                        eof = true;
                    }
                    try
                    {
                        recordCount += records.Count();
                        lines = AfasProfit2014ExportRecordsToString(records);
                        FireLog("Append records to file: '" + FileName + "'");
                        File.AppendAllLines(FileName, lines);
                        // Passes -1 as the record count while paging; the real total is sent only
                        // by the forced call after the loop.
                        FireProgress(recordCount, -1, false);
                        result = true;
                    }catch(Exception err)
                    {
                        FireLog("Append to file: '" + FileName + "' failed, Exception: " + err.Message);
                        result = false;
                        eof = true;
                    }
                }
                else
                {
                    eof = true;
                    if (_getconnector == null)
                    {
                        result = false; //SkipAndTake failed (it drops the connector), this is not the end of the data
                    }
                }

            }

            FireProgress(recordCount, recordCount, true);
           
            return result;
        }

        /// <summary>
        /// Fetch the first 'Count' records and return them as string in Comma Separated format.
        /// With protection to not go through the whole list when there are less records than count
        /// </summary>
        /// <param name="Count"></param>
        /// <returns></returns>
        public string GetCommaTextRecords(int Count)
        {
            List<string> rowsInCommaSeparatedFormat = new List<string>();

            try
            {
                rowsInCommaSeparatedFormat.Add(getFieldLabels());
                rowsInCommaSeparatedFormat.Add(getFieldMap());
                List<AfasProfit2014ExportRecord> records = PreviewRecords(Count);
                rowsInCommaSeparatedFormat.AddRange(AfasProfit2014ExportRecordsToString(records));
                
            }
            catch (Exception err)
            {
                FireLog(err.Message);
                return null;
            }

            // Each element is already a quoted row, so joining them again quotes each row as one
            // field and doubles its quotes. For example, the row "1","A" becomes """1"",""A""".
            // The result is a single line whose fields are the header, the field map and the data
            // rows.
            return ListToCommaText(rowsInCommaSeparatedFormat);
        }
        #endregion


        #region "Private methods"

        /// <summary>
        /// The header order comes from the order GetProperties returns, while data rows use the
        /// fixed order written in AfasProfit2014ExportRecordsToString. Both must list the same ten
        /// columns.
        /// </summary>
        private string getFieldLabels()
        {
            List<string> Values = new List<string>();
            foreach (System.Reflection.PropertyInfo PI in typeof(AfasProfit2014ExportRecord).GetProperties())
            {
                Values.Add(PI.Name);
            }

            return ListToCommaText(Values);
        }
        
        private string getFieldMap()
        {
            List<string> Values = new List<string>();
            foreach (string Value in fieldMap)
            {
                Values.Add(Value);
            }

            return ListToCommaText(Values);
        }

        private List<string> AfasProfit2014ExportRecordsToString(List<AfasProfit2014ExportRecord> records){
            List<string> rows = new List<string>();
            List<string> row_list;

            foreach (AfasProfit2014ExportRecord r in records)
            {
                
                row_list = new List<string>();
                row_list.Add(r.Id);
                row_list.Add(r.Name);
                row_list.Add(r.Info);
                row_list.Add(r.Phone1);
                row_list.Add(r.Phone2);
                row_list.Add(r.Phone3);
                row_list.Add(r.Phone4);
                row_list.Add(r.Phone5);
                row_list.Add(r.Phone6);
                row_list.Add(r.ExportType);
                rows.Add(ListToCommaText(row_list));
                row_list = null;
            }

            records = null;

            return rows;
        }

        /// <summary>
        /// Shrinks the last request so no more than Requested records are fetched. For 2500 it asks
        /// for 1000 at skip 0, 1000 at skip 1000, then 500 at skip 2000. A short or null page ends
        /// the loop early, and the records collected so far are returned, never null.
        /// </summary>
        private List<AfasProfit2014ExportRecord> PreviewRecords(int Requested)
        {
            List<AfasProfit2014ExportRecord> PreviewRecords = new List<AfasProfit2014ExportRecord>();
            List<AfasProfit2014ExportRecord> records;
            int take = 1000; //take 1000 records. It seems Getconnector max is 1000, so 1000 is fine
            int skip = 0;

            bool eof = false;

            while (!eof)
            {

                if (Requested  - skip  < take){

                    take = Requested - skip;
                    eof = true;
                }


                records = SkipAndTake(skip, take);
                
                if (records != null)
                {
                    if (records.Count < take)
                    {
                        eof = true;
                    }

                    
                    PreviewRecords.AddRange(records);
                    skip = skip + take;
                }else
                {
                    eof = true;
                }

            }


            return PreviewRecords;

        }

        /// <summary>
        /// Fetch Records using skip and take.
        /// </summary>
        /// <param name="Skip"></param>
        /// <param name="Take"></param>
        /// <returns></returns>
        private List<AfasProfit2014ExportRecord> SkipAndTake(int Skip, int Take)
        {
            
     
                // Returns null in two cases that callers tell apart through _getconnector: an
                // empty page keeps the proxy, while a caught exception clears it. Any non-null
                // list holds at least one record.
                List<AfasProfit2014ExportRecord> records = new List<AfasProfit2014ExportRecord>();

                string options;
                string result;

                // For skip 1000 and take 1000 this gives
                // <Options><Skip>1000</Skip><Take>1000</Take></Options>.
                options = "<Options><Skip>" + Skip + "</Skip><Take>" + Take + "</Take></Options>";

                try
                {

                    FireLog("GetDataWithOptions environment=" + _environmentId + ", connector=" + _connector + ", options=" + options);
                    result = _getconnector.GetDataWithOptions(_environmentId, _userId, _password, string.Empty, _connector, string.Empty, options);

                    Skip = Skip + Take;

                    MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(result));
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    // DTD processing is prohibited and no resolver is set, so the reply is parsed
                    // without expanding DTDs or fetching external resources.
                    readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                    readerSettings.XmlResolver = null;
                    XPathDocument xdoc = new XPathDocument(XmlReader.Create(memStream, readerSettings));
                    XPathNavigator navigator = xdoc.CreateNavigator();

                    //Get a list of all Contact records in the returned data
                    XPathNodeIterator Contacts = navigator.Select("/AfasGetConnector/BravaLor");
                    FireLog("Amount of records in XML: " + Contacts.Count);

                    //Walk through all Contacts
                    if(Contacts.Count > 0){
                        AfasProfit2014ExportRecord exportRecord;
                        while (Contacts.MoveNext())
                        {
                            
                            XPathNavigator Contact = Contacts.Current;
                           
                            exportRecord = new AfasProfit2014ExportRecord();

                            // XPath string() yields an empty string for a missing child element,
                            // so the properties set here are never null.
                            exportRecord.Id = (string)Contact.Evaluate("string(Organisatie_persoon__intern_)");
                            exportRecord.Name = (string)Contact.Evaluate("string(Naam)");
                       
                                                       
                            exportRecord.Phone1 = (string)Contact.Evaluate("string(Telefoonnr._werk)");
                            exportRecord.Phone2 = (string)Contact.Evaluate("string(Telefoonnr._prive)");
                            exportRecord.Phone3 = (string)Contact.Evaluate("string(Fax_werk)");
                            exportRecord.Phone4 = (string)Contact.Evaluate("string(Mobiel_werk)");
                            exportRecord.Phone5 = (string)Contact.Evaluate("string(Mobiel_prive)");


                            exportRecord.ExportType = (string)Contact.Evaluate("string(Organisatie_persoon)");


                            FireLog("Add record: Id=" + exportRecord.Id + ", Name="+exportRecord.Name);
                            
                            
                            records.Add(exportRecord);
                        }
                    }else
                    {
                        FireLog("No data in xml result.");
                        // Returned with the proxy still set, which WriteRecordsToFile treats as
                        // the end of the data rather than a failure.
                        return null;
                    }
                }
                catch (SoapException err)
                {
                    _getconnector = null;
                    FireLog("SoapException message:" + err.Message);
                    return null;
                }
                catch (Exception err)
                {
                    _getconnector = null;
                    FireLog("Exception message:" + err.Message);
                    return null;
                }

            return records;
            
        }

        /// <summary>
        /// Takes a string list, escapes the " and encapulates each element with them
        /// Then it returns the list as one comma separated string.
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private string ListToCommaText(List<string> record)
        {
            List<string> values = new List<string>();

            foreach (string s in record)
            {
                if (s != null)
                {
                    values.Add("\"" + s.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    values.Add("\"\"");
                }
            }
            return string.Join(",", values);

        }
        
        #endregion

    }
}
