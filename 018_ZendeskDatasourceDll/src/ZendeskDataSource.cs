/*
 * Exposes a Zendesk export to COM clients and reports its work through log and progress events.
 * SetSettings stores a username, password and URL, and every later call uses them. ExportData,
 * RequestData and Test each create a new ZendeskInstance, attach handlers that forward its log and
 * progress events, and connect with those stored values. Each one then detaches the handlers
 * before returning. The outcome comes back as a bool or a string, not as an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ZendeskDatasourceDll
{
    /// <summary>
    /// ComSourceInterfaces publishes OnProgress and OnLog as COM events, and
    /// ClassInterfaceType.None means COM clients reach the members only through IZendeskDatasource.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("8E4DF8BF-4799-4FA2-8AFD-30478C2D9553")]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IZendeskDatasourceEvents))]
    [ProgId("ZendeskApi")]
    public class ZendeskDatasource : IZendeskDatasource
    {
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        /// <summary>
        /// These three start empty and keep their last values until SetSettings replaces them, so
        /// calls made before SetSettings connect with empty credentials.
        /// </summary>
        private string _username = "";
        private string _password = "";
        private string _url = "";

        public ZendeskDatasource()
        {

        }

        ~ZendeskDatasource()
        {
        }

        #region Public Functions

        /// <summary>
        /// Returns true only if the connection succeeds, the record list is non-null and the file
        /// write succeeds, and false in every other case.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");

            bool result = false;

            ZendeskInstance lInstance = new ZendeskInstance();
            lInstance.OnLog += new LogEventHandler(OnLogZendeskInstance);
            lInstance.OnProgress += new ProgressEventHandler(OnProgressZendeskInstance);

            if (lInstance.ConnectZendesk(_username, _password, _url))
            {
                FireLog("EnterCredentials success");

                // The value 1000000 is the count passed to GetRecordsList.
                List<string> lRecords = lInstance.GetRecordsList(1000000);
                if (lRecords != null)
                {
                    FireLog("GetRecords success");
                    FireLog("Write to file: '" + aFileName + "'");

                    try
                    {
                        // Creates or overwrites the file, writing one record per line; any write
                        // exception is caught below and logged, not thrown.
                        System.IO.File.WriteAllLines(aFileName, lRecords);
                        FireLog("Write to file: '" + aFileName + "' succes");

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        FireLog("Write to file: '" + aFileName + "' failed, Exception: " + ex.Message);
                        result = false;
                    }
                }
                else
                {
                    FireLog("GetRecords failed");
                    result = false;
                }
            }
            else
            {
                FireLog("EnterCredentials failed");
                result = false;
            }
            FireLog("End Export");

            // Removing a freshly built delegate works because delegates compare equal by target
            // and method, so this detaches the handlers added above.
            lInstance.OnLog -= new LogEventHandler(OnLogZendeskInstance);
            lInstance.OnProgress -= new ProgressEventHandler(OnProgressZendeskInstance);

            return result;
        }

        /// <summary>
        /// Returns whatever GetCommaTextRecords gives for aCount, or an empty string if the
        /// connection fails; no progress or result check is made here.
        /// </summary>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");

            string lResult = "";

            ZendeskInstance lInstance = new ZendeskInstance();
            lInstance.OnLog += new LogEventHandler(OnLogZendeskInstance);
            lInstance.OnProgress += new ProgressEventHandler(OnProgressZendeskInstance);

            if (lInstance.ConnectZendesk(_username, _password, _url))
            {
                FireLog("EnterCredentials success");

                lResult = lInstance.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("EnterCredentials failed");
                lResult = "";
            }

            FireLog("End RequestData");

            lInstance.OnLog -= new LogEventHandler(OnLogZendeskInstance);
            lInstance.OnProgress -= new ProgressEventHandler(OnProgressZendeskInstance);

            return lResult;
        }

        /// <summary>
        /// Expects text such as "username=a,password=b,url=c". Keys match case-sensitively, and any
        /// of the three keys left out keeps its earlier value.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> Settings = new Dictionary<string, string>();

            foreach (string setting in aSettings.Split(','))
	        {
                // Each comma-separated entry is split at its first '=', so a value may hold '='.
                // An entry without '=' (including an empty aSettings) is skipped, and a repeated
                // key keeps its last value. A value holding ',' is cut short.
                string[] pair = setting.Split(new char[] { '=' }, 2);
                if (pair.Length == 2) Settings[pair[0]] = pair[1];
	        }

            if (Settings.ContainsKey("username"))
                _username = Settings["username"];

            if (Settings.ContainsKey("password"))
                _password = Settings["password"];

            if (Settings.ContainsKey("url"))
                _url = Settings["url"];
        }

        /// <summary>
        /// An empty return means the connection succeeded, while "Communication failed." means it
        /// did not. Only the log handler is attached, so no progress is raised here.
        /// </summary>
        public string Test()
        {
            string lMessage = "";

            FireLog("Starting test");

            ZendeskInstance lInstance = new ZendeskInstance();
            lInstance.OnLog += new LogEventHandler(OnLogZendeskInstance);

            if (lInstance.ConnectZendesk(_username, _password, _url))
            {
                FireLog("EnterCredentials success");

                FireLog("Test Getrecord");
            }
            else
            {
                lMessage = "Communication failed.";
                FireLog("Test unsuccesfull: " + lMessage);
            }

            lInstance.OnLog -= new LogEventHandler(OnLogZendeskInstance);

            return lMessage;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Relays progress from the current ZendeskInstance to this object's own OnProgress event.
        /// </summary>
        private void OnProgressZendeskInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        private void OnLogZendeskInstance(string Log)
        {
            FireLog(Log);
        }

        /// <summary>
        /// Any exception thrown by a subscriber is swallowed, so a failing client handler cannot
        /// stop an export partway through.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (OnProgress != null)
                    OnProgress(ExportIndex, RecordCount);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefixes each message with the local time in the current culture's default format, and
        /// swallows handler exceptions in the same way as FireProgress.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                    OnLog(DateTime.Now.ToString() + ": " + Log);
            }
            catch
            {
            }
        }
        #endregion
    }
}
