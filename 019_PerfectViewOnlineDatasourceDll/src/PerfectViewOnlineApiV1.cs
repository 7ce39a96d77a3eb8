/*
 * Exposes a COM-visible object through which a COM client exports or previews telephone-book data
 * from a remote SOAP API. SetSettings stores the four connection values, and every later call uses
 * them. ExportData, RequestData and Test each build a new PerfectViewOnlineInstance, hook its log
 * and progress events, connect with the stored values, do their work and unhook again, so no
 * connection outlives a call. Messages from the worker pass through FireLog and FireProgress here,
 * which add a timestamp and swallow handler exceptions before raising this object's COM events.
 */
using System;
using PerfectViewOnlineDatasourceDll.api;

namespace PerfectViewOnlineDatasourceDll
{
    [
    System.Runtime.InteropServices.ComVisible(true),
    System.Runtime.InteropServices.Guid("0543B825-0AA1-486F-A54A-0BB80C7B8A18"),
    System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None),
    System.Runtime.InteropServices.ComSourceInterfaces(typeof(IPerfectViewOnlineApiV1Events)),
    System.Runtime.InteropServices.ProgId("PerfectViewOnlineApiV1")
    ]
    public class PerfectViewOnlineApiV1 : IPerfectViewOnlineApiV1
    {
        /// <summary>
        /// These start empty and change only through SetSettings; if it was never called, Connect
        /// gets empty strings, its Guid parsing fails and the call reports a connect failure.
        /// </summary>
        private string _apikey = "";
        private string _apiurl = "";
        private string _databaseid = "";
        private string _userid = "";

        /// <summary>
        /// Raised to COM clients through the source interface named in the attributes; both may
        /// have no subscribers, which the Fire methods allow for.
        /// </summary>
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        ~PerfectViewOnlineApiV1()
        {
        }

        // Methods Implementation of IPerfectViewOnlineApiV1
        public bool ExportData(string aFileName)
        {
            // Returns true only when the connection succeeds and the worker reaches the end of the
            // data; a failed connect returns false without touching the file.
            FireLog("Start Export");            
            bool resultaat = false;

            PerfectViewOnlineInstance datasource = new PerfectViewOnlineInstance();
            // The worker's events are relayed through this object so COM clients see one log and
            // progress stream.
            datasource.OnLog += new LogEventHandler(OnLogPerfectViewOnlineInstance);
            datasource.OnProgress += new ProgressEventHandler(OnProgressPerfectViewOnlineInstance);
            if (datasource.Connect(this._apikey, this._databaseid, this._userid, this._apiurl))
            {
                FireLog("Connect success");
                resultaat = datasource.DownloadData(aFileName);
            }
            else
            {
                FireLog("Connect failed");
                resultaat = false;
            }
            FireLog("End Export");

            // Removing with a new delegate instance works because delegates compare equal when
            // target and method match.
            datasource.OnLog -= new LogEventHandler(OnLogPerfectViewOnlineInstance);
            datasource.OnProgress -= new ProgressEventHandler(OnProgressPerfectViewOnlineInstance);
            return resultaat;
        }

        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            // On connect failure this returns an empty string, but a failure inside
            // GetCommaTextRecords passes back null.
            string resultaat = "";
            PerfectViewOnlineInstance datasource = new PerfectViewOnlineInstance();
            datasource.OnLog += new LogEventHandler(OnLogPerfectViewOnlineInstance);
            datasource.OnProgress += new ProgressEventHandler(OnProgressPerfectViewOnlineInstance);
            if (datasource.Connect(this._apikey, this._databaseid, this._userid, this._apiurl))
            {
                FireLog("Connect success");
                resultaat = datasource.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("Connect failed");
                resultaat = "";
            }
            FireLog("End RequestData");

            datasource.OnLog -= new LogEventHandler(OnLogPerfectViewOnlineInstance);
            datasource.OnProgress -= new ProgressEventHandler(OnProgressPerfectViewOnlineInstance);

            return resultaat;
        }

        /// <summary>
        /// Parses "key=value" pairs separated by commas, e.g. "apikey=A,userid=B" sets two fields
        /// and leaves the others unchanged; unknown keys are ignored and key matching is exact and
        /// case-sensitive, with no trimming.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            foreach (string setting in aSettings.Split(','))
            {
                // A pair without '=' throws IndexOutOfRangeException, a repeated key throws from
                // Dictionary.Add, and anything after a second '=' in a value is dropped.
                dict.Add(setting.Split('=')[0], setting.Split('=')[1]);
            }

            if (dict.ContainsKey("apikey"))
            {
                _apikey = dict["apikey"];
            }
            if (dict.ContainsKey("databaseid"))
            {
                _databaseid = dict["databaseid"];
            }
            if (dict.ContainsKey("userid"))
            {
                _userid = dict["userid"];
            }
            if (dict.ContainsKey("apiurl"))
            {
                _apiurl = dict["apiurl"];
            }
        }

        public string Test()
        {
            // An empty result means the connection check passed; otherwise the text is a message
            // meant for the user.
            string result = "";
            FireLog("Starting test");

            PerfectViewOnlineInstance datasource = new PerfectViewOnlineInstance();
            // Only logging is hooked because connecting reports no progress.
            datasource.OnLog += new LogEventHandler(OnLogPerfectViewOnlineInstance);
            if (datasource.Connect(this._apikey, this._databaseid, this._userid, this._apiurl))
            {
                FireLog("Connect success");
            }
            else
            {
                result = "Communication with PerfectView Online failed.\n\nThis is most likely caused by using an invalid XML file.\nPlease sign into https://online.perfectview.nl, then go to \"Settings > Application Setting > Modules > API\" and download a new XML keyfile.";

                FireLog("Test unsuccesfull: " + result);
            }

            datasource.OnLog -= new LogEventHandler(OnLogPerfectViewOnlineInstance);
            return result;
        }

        private void OnProgressPerfectViewOnlineInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        private void OnLogPerfectViewOnlineInstance(string Log)
        {
            FireLog(Log);
        }

        // Event firing
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                // Exceptions from a client's handler are swallowed so a failing subscriber cannot
                // abort an export.
                if (this.OnProgress != null)
                {
                    this.OnProgress(ExportIndex, RecordCount);
                }
            }
            catch
            {
                // Do nothing if notification fails
            }
        }

        protected virtual void FireLog(string Log)
        {
            try
            {
                if (this.OnLog != null)
                {
                    // DateTime.Now.ToString() uses the current culture, so the timestamp format
                    // depends on the machine's settings.
                    this.OnLog((DateTime.Now).ToString() + ": " + Log);
                }
            }
            catch
            {
                // Do nothing if notification fails
            }
        }
    }
}
