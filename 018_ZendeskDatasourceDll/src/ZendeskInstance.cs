using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZendeskDatasourceDll
{
    /// <summary>
    /// Reads the Zendesk users through the REST API v2 under the url setting
    /// (GET {url}/api/v2/users.json, Basic auth, paged by next_page) and gives them as comma text:
    /// the header line, in the preview the field map, then one line per user.
    /// </summary>
    class ZendeskInstance
    {
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        private string _username = "";
        private string _password = "";
        private string _url = "";

        /// <summary>
        /// One code per output column, in the order zendeskExportRecordsToString writes them.
        /// </summary>
        readonly string[] fieldMap = { "C", "C", "C", "S" };

        /// <summary>
        /// Reads the first user as the credentials check. A 401 (wrong username or password), a bad
        /// url or no answer logs the exception and returns false.
        /// </summary>
        public bool ConnectZendesk(string username, string password, string url)
        {
            _username = username;
            _password = password;
            _url = url;

            try
            {
                getUsersPage(_url + "/api/v2/users.json?page=1&per_page=1");
            }
            catch (Exception ex)
            {
                FireLog("Exception message:" + ex.Message);
                return false;
            }

            FireLog("Succesfully tested credentials with " + _url);
            return true;
        }

        /// <summary>
        /// The header row, then up to Count users; null when the fetch fails.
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
        /// The header row, the map row and up to Count users, each row quoted again as one field.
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

        private string getFieldLabels()
        {
            List<string> fields = new List<string>();
            foreach (PropertyInfo p in typeof(ZendeskExportRecord).GetProperties())
                fields.Add(p.Name);
            return listToCommaText(fields);
        }

        private string getFieldMap()
        {
            return listToCommaText(fieldMap.ToList());
        }

        private List<string> getRecords(int Count, bool IncludeMap)
        {
            var records = new List<string>();
            records.Add(getFieldLabels());

            if (IncludeMap)
                records.Add(getFieldMap());

            FireLog("Request amount of records: " + Count);
            var users = new List<ZendeskExportRecord>();
            // Zendesk gives at most 100 users a page; next_page is null on the last one.
            string next = _url + "/api/v2/users.json?page=1&per_page=" + Math.Max(1, Math.Min(Count, 100));
            while (next != null && users.Count < Count)
            {
                FireLog("GET " + next);
                JObject page = getUsersPage(next);
                foreach (JToken user in page["users"])
                {
                    users.Add(new ZendeskExportRecord()
                    {
                        Id = (string)user["id"],
                        Name = (string)user["name"],
                        Info = (string)user["email"],
                        Phone = (string)user["phone"]
                    });
                }
                FireProgress(users.Count, -1);
                next = (string)page["next_page"];
            }

            FireLog("Found users: " + users.Count);
            records.AddRange(zendeskExportRecordsToString(users.Take(Count)));
            FireProgress(Math.Min(users.Count, Count), Math.Min(users.Count, Count));
            return records;
        }

        private JObject getUsersPage(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_username + ":" + _password));
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return JObject.Parse(reader.ReadToEnd());
        }

        private List<string> zendeskExportRecordsToString(IEnumerable<ZendeskExportRecord> records)
        {
            List<string> rt = new List<string>();
            foreach (ZendeskExportRecord record in records)
                rt.Add(listToCommaText(new List<string> { record.Id, record.Name, record.Info, record.Phone }));
            return rt;
        }

        /// <summary>
        /// Every value is wrapped in double quotes with inner quotes doubled; a null becomes "".
        /// </summary>
        private string listToCommaText(List<string> record)
        {
            List<string> rt = new List<string>();
            foreach (string s in record)
            {
                if (s != null)
                    rt.Add("\"" + s.Replace("\"", "\"\"") + "\"");
                else
                    rt.Add("\"\"");
            }
            return string.Join(",", rt);
        }

        /// <summary>
        /// The property order is the header; it matches the column order of
        /// zendeskExportRecordsToString.
        /// </summary>
        public class ZendeskExportRecord
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Info { get; set; }
            public string Phone { get; set; }
        }

        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                    OnLog("[ZendeskInstance]: " + Log);
            }
            catch { }
        }

        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (OnProgress != null)
                    OnProgress(ExportIndex, RecordCount);
            }
            catch { }
        }
    }
}
