/*
 * Pulls organisation and person records from the remote GetConnector SOAP service and turns them
 * into quoted, comma-separated text lines. Connect stores the credentials, builds the shared
 * _getconnector proxy and tests it with one GetData call; it must succeed before GetRecordsList or
 * GetCommaTextRecords are used, since every later fetch reads that proxy and those credentials.
 * Both public methods go through getRecords, which puts a header line of property names first,
 * optionally a type-map line, then organisation rows and, if the requested count is not yet
 * reached, person rows. The public methods report errors through the OnLog event and return null
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Services.Protocols;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace AfasOnlineDatasourceDll
{
    class AfasOnlineSoapInstance
    {
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        private string _environmentId = "";
        private string _userId = "";
        private string _password = "";
        /// <summary>
        /// Shared SOAP proxy, set by Connect and set back to null whenever a fetch through it
        /// fails, so Connect must be called again to rebuild it.
        /// </summary>
        private nl.afasonline.profitweb.GetConnector _getconnector;

        readonly string[] contactFields = { "Id", "AccountId", "Account.Name", "Name", "Department", "Email", "Salutation", "Title", "AssistantPhone", "Fax", "HomePhone", "MobilePhone", "OtherPhone", "Phone" };
        readonly string[] accountFields = { "Id", "Name", "Fax", "Phone" };
        readonly string[] leadFields = { "Id", "Name", "Company", "Fax", "MobilePhone", "Phone" };

        /// <summary>
        /// Ten entries, one per column that afasOnlineExportRecordsToString writes, in the same
        /// order; getFieldMap emits them as the second line when a map is requested.
        /// </summary>
        readonly string[] fieldMap = { "C", "C", "C", "S", "S", "S", "S", "S", "S", "C" };

        /// <summary>
        /// Returns true only if the test call returns without an exception; on failure the proxy is
        /// discarded, the message logged and false returned.
        /// </summary>
        public bool Connect(string environmentId, string userId, string password)
        {
            _environmentId = environmentId;
            _userId = userId;
            _password = password;

            _getconnector = new nl.afasonline.profitweb.GetConnector();
            // The same user and password are sent both as HTTP network credentials and as GetData
            // arguments on every call.
            _getconnector.Credentials = new System.Net.NetworkCredential(_userId, _password, "AOL");

            try
            {
                // The returned data is ignored; only whether the call throws decides the result.
                _getconnector.GetData(_environmentId, _userId, _password, "", "Landen", "");
            }
            catch (SoapException SopEx)
            {
                _getconnector = null;
                FireLog("SoapException message:" + SopEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                _getconnector = null;
                FireLog("Exception message:" + ex.Message);
                return false;
            }

            FireLog("Succesfully tested credentials with GetConnector");
            return true;
        }

        /// <summary>
        /// Returns the header line followed by data lines, without the type-map line; any exception
        /// is logged and gives null.
        /// </summary>
        public List<string> GetRecordsList(int Count)
        {
            List<string> records;
            try
            {
                records = getRecords(Count, false);
            }
            catch (Exception exc)
            {
                FireLog(exc.Message); return null;
            }
            return records;
        }

        /// <summary>
        /// Includes the type-map line and then joins all lines into one comma text, so each whole
        /// line becomes a quoted field with its inner quotes doubled, for example "1","A" becomes
        /// """1"",""A""".
        /// </summary>
        public string GetCommaTextRecords(int Count)
        {
            List<string> records;
            try
            {
                records = getRecords(Count, true);
            }
            catch (Exception exc)
            {
                FireLog(exc.Message); return null;
            }
            return listToCommaText(records);
        }

        /// <summary>
        /// The header only lines up with the data columns while the property order reflection
        /// returns matches the fixed column order in afasOnlineExportRecordsToString.
        /// </summary>
        private string getFieldLabels()
        {
            List<string> fields = new List<string>();
            foreach (PropertyInfo p in typeof(AfasOnlineExportRecord).GetProperties())
            {
                fields.Add(p.Name);
            }
            return listToCommaText(fields);
        }

        private string getFieldMap()
        {
            List<string> fields = new List<string>();
            foreach (string fm in fieldMap)
                fields.Add(fm);
            return listToCommaText(fields);
        }


        /// <summary>
        /// Count limits data rows only; the header and optional map line are always added on top of
        /// it.
        /// </summary>
        private List<string> getRecords(int Count, bool IncludeMap)
        {

            var records = new List<string>();
            records.Add(getFieldLabels());

            if (IncludeMap)
                records.Add(getFieldMap());

            FireLog("Request amount of records: " + Count);
            var OrganisationRecords = afasOnlineExportRecordsToString(getEasyLinkOrganisatieRecords());
            FireLog("Found non-duplicate Organisations: " + OrganisationRecords.Count);
            // Take with a Count of zero or less adds nothing.
            records.AddRange(OrganisationRecords.Take(Count));
            // Subtracts the full organisation count, not the number taken. Example: Count 10 with
            // 4 distinct organisations leaves 6, so up to 6 persons follow; with 12 organisations
            // Count becomes -2 and persons are never fetched.
            Count -= OrganisationRecords.Count;

            if (Count > 0)
            {
                FireLog("Remaining amount of records: " + Count);
                List<string> PersonRecords = afasOnlineExportRecordsToString(getEasyLinkPersonenRecords());
                FireLog("Found non-duplicate Persons: " + PersonRecords.Count);

                records.AddRange(PersonRecords.Take(Count));
            }//if

            return records;

        }

        /// <summary>
        /// Each record becomes one comma-text line; Distinct then drops lines identical in every
        /// column, keeping first occurrences in their order. Info and Phone6 are not filled by
        /// either fetch method, so those columns are written as empty quotes.
        /// </summary>
        private List<string> afasOnlineExportRecordsToString(List<AfasOnlineExportRecord> records)
        {
            List<string> rt = new List<string>();
            foreach (AfasOnlineExportRecord record in records)
            {
                List<String> tmp = new List<string>();
                tmp.Add(record.Id);
                tmp.Add(record.Name);
                tmp.Add(record.Info);
                tmp.Add(record.Phone1);
                tmp.Add(record.Phone2);
                tmp.Add(record.Phone3);
                tmp.Add(record.Phone4);
                tmp.Add(record.Phone5);
                tmp.Add(record.Phone6);
                tmp.Add(record.ExportType);
                rt.Add(listToCommaText(tmp));

            }
            return rt.Distinct().ToList();
        }

        /// <summary>
        /// Fetches the EasyLink_Export_Personen connector, parses the returned XML string and maps
        /// each matching element's child values into a record; any exception nulls the shared
        /// proxy, is logged, and the method returns null.
        /// </summary>
        private List<AfasOnlineExportRecord> getEasyLinkPersonenRecords()
        {

            List<AfasOnlineExportRecord> records = new List<AfasOnlineExportRecord>();

            try
            {
                string xmlstring = _getconnector.GetData(_environmentId, _userId, _password, "", "EasyLink_Export_Personen", "");
                MemoryStream xmlstream = new MemoryStream(Encoding.UTF8.GetBytes(xmlstring));

                // DTD processing is prohibited and no resolver is set, so the response cannot pull
                // in external entities or documents.
                XPathDocument xmldocument = new XPathDocument(XmlReader.Create(xmlstream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                XPathNavigator navigator = xmldocument.CreateNavigator();
                XPathNodeIterator peopleIterator = navigator.Select("/AfasGetConnector/EasyLink_Export_Personen");

                FireLog("Found Persons: " + peopleIterator.Count);

                while (peopleIterator.MoveNext())
                {
                    XPathNavigator persoonNavigator = peopleIterator.Current; //Personenrecord

                    // XPath string() yields an empty string when a child element is missing, so
                    // absent fields become "" rather than null.
                    records.Add(new AfasOnlineExportRecord()
                    {
                        Id = (string)persoonNavigator.Evaluate("string(Contacten)"),
                        Name = (string)persoonNavigator.Evaluate("string(Naam)"),
                        Phone1 = (string)persoonNavigator.Evaluate("string(Telefoon_werk)"),
                        Phone2 = (string)persoonNavigator.Evaluate("string(Telefoon_prive)"),
                        Phone3 = (string)persoonNavigator.Evaluate("string(Fax_werk)"),
                        Phone4 = (string)persoonNavigator.Evaluate("string(Mobiel_werk)"),
                        Phone5 = (string)persoonNavigator.Evaluate("string(Mobiel_prive)"),
                        ExportType = (string)persoonNavigator.Evaluate("string(Soort_contact)")
                    });//records.Add

                }//while

            }
            catch (SoapException SoapEx)
            {
                _getconnector = null;
                FireLog("SoapException message:" + SoapEx.Message);
                return null;
            }
            catch (Exception ex)
            {
                _getconnector = null;
                FireLog("Exception message:" + ex.Message);
                return null;
            }

            return records;
        }

        /// <summary>
        /// Same steps and child-element mapping as getEasyLinkPersonenRecords, for the
        /// EasyLink_Export_Organisatie connector and elements, with the same null return and proxy
        /// reset on any exception.
        /// </summary>
        private List<AfasOnlineExportRecord> getEasyLinkOrganisatieRecords()
        {
            List<AfasOnlineExportRecord> records = new List<AfasOnlineExportRecord>();

            try
            {
                string xmlstring = _getconnector.GetData(_environmentId, _userId, _password, "", "EasyLink_Export_Organisatie", "");
                MemoryStream xmlstream = new MemoryStream(Encoding.UTF8.GetBytes(xmlstring));

                XPathDocument xmldocument = new XPathDocument(XmlReader.Create(xmlstream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                XPathNavigator navigator = xmldocument.CreateNavigator();
                XPathNodeIterator organisationIterator = navigator.Select("/AfasGetConnector/EasyLink_Export_Organisatie");

                FireLog("Found Organisations: " + organisationIterator.Count);

                while (organisationIterator.MoveNext())
                {
                    XPathNavigator orgNavigator = organisationIterator.Current;

                       records.Add(new AfasOnlineExportRecord()
                        {
                            Id = (string)orgNavigator.Evaluate("string(Contacten)"),
                            Name = (string)orgNavigator.Evaluate("string(Naam)"),
                            Phone1 = (string)orgNavigator.Evaluate("string(Telefoon_werk)"),
                            Phone2 = (string)orgNavigator.Evaluate("string(Telefoon_prive)"),
                            Phone3 = (string)orgNavigator.Evaluate("string(Fax_werk)"),
                            Phone4 = (string)orgNavigator.Evaluate("string(Mobiel_werk)"),
                            Phone5 = (string)orgNavigator.Evaluate("string(Mobiel_prive)"),
                            ExportType = (string)orgNavigator.Evaluate("string(Soort_contact)"),
                        });//records.Add

                }//while
            }
            catch (SoapException SoapEx)
            {
                _getconnector = null;
                FireLog("SoapException message:" + SoapEx.Message);
                return null;
            }
            catch (Exception ex)
            {
                _getconnector = null;
                FireLog("Exception message:" + ex.Message);
                return null;
            }

            return records;
        }

        /// <summary>
        /// Wraps every value in double quotes and doubles any quote inside it; null becomes "".
        /// Example: ab, x"y and null give "ab","x""y","". An empty list gives an empty string.
        /// </summary>
        private string listToCommaText(List<string> record)
        {
            List<string> rt = new List<string>();
            foreach (string s in record)
            {
                if (s != null)
                    rt.Add("\"" + s.Replace("\"", "\"\"") + "\"");//escape quotes
                else
                    rt.Add("\"\"");//add empty quotes
            }
            return string.Join(",", rt);
        }


        /// <summary>
        /// One exported row; the declaration order of its properties is what getFieldLabels uses
        /// for the header line.
        /// </summary>
        public class AfasOnlineExportRecord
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
            public string ExportType { get; set; }
            
        }

        /// <summary>
        /// Prefixes the message with the class tag and swallows any exception thrown by a handler,
        /// so logging cannot interrupt a fetch or a catch block.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                    OnLog("[AfasOnlineSoapInstance]: " + Log);
            }
            catch { }//swallow
        }

        /// <summary>
        /// Raises OnProgress with the given index and count, swallowing handler exceptions the same
        /// way as FireLog.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (OnProgress != null)
                    OnProgress(ExportIndex, RecordCount);
            }
            catch { }//swallow
        }
    }
}
