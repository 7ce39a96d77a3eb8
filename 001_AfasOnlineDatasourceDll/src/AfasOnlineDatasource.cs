/*
 * Exposes a COM object that pulls records from an online source through an AfasOnlineSoapInstance
 * and either writes them to a file or returns them as text, raising log and progress events to the
 * COM client. SetSettings stores the credentials, and each of ExportData, RequestData and Test
 * later passes them to Connect, so it must be called first or empty strings are used. Each call
 * creates its own instance, subscribes to its events, forwards them through FireLog and
 * FireProgress, and unsubscribes before returning.
 */
using System.Runtime.InteropServices;

using System;
using System.Collections.Generic;
using System.IO;

namespace AfasOnlineDatasourceDll
{
    //****************************************
    [Guid("972283FF-C4DF-4AEE-BA37-B9B196B0E77E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IAfasOnlineApiEvents
    {
        /// <summary>
        /// COM maps these source-interface methods to the class's events of the same name, so
        /// OnProgress and OnLog here must keep matching the event names below.
        /// </summary>
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }
    

    //****************************************
    [Guid("0B9BBFDD-7B17-42CC-A684-D111AED95EE8")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAfasOnlineApi
    {
        bool Connected { get; }
        int ExportIndex { get; }
        int RecordCount { get; }
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }

    /// <summary>
    /// These signatures match the event interface methods, which lets the events be raised to COM
    /// sinks.
    /// </summary>
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);

    //****************************************
    [Guid("D58B047A-AE68-49AE-90F4-A9665EE0C31C")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IAfasOnlineApiEvents))]
    [ComVisible(true)]
    [ProgId("AfasOnlineApi")]
    public class AfasOnlineApi : IAfasOnlineApi
    {
        bool _connected = false;
        int _exportindex = -1;
        int _recordcount = -1;

        /// <summary>
        /// Filled only by SetSettings and passed unchanged to Connect on every call.
        /// </summary>
        string _environmentId = "";
        string _userId = "";
        string _password = "";

        public AfasOnlineApi()
        {
        }
        ~AfasOnlineApi()
        {
        }
    

        public bool Connected { get { return _connected; } }
        public int ExportIndex { get { return _exportindex; } }
        public int RecordCount { get { return _recordcount; } }

        /// <summary>
        /// Returns true only when connecting, fetching and writing all succeed; every failed step
        /// logs its own message and returns false. The count 1000000 is passed to GetRecordsList as
        /// is.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");
            bool result = false;
            
            AfasOnlineSoapInstance api = new AfasOnlineSoapInstance();
            api.OnLog += new LogEventHandler(OnLogAfasOnlineSoapInstance);
            api.OnProgress += new ProgressEventHandler(OnProgressAfasOnlineSoapInstance);
            if (api.Connect(_environmentId, _userId, _password))
            {
                FireLog("Connect success");
                List<string> records = api.GetRecordsList(1000000);
                if (records != null)
                {
                    FireLog("GetRecords success");
                    FireLog("Write to file: '" + aFileName + "'");
                    try
                    {
                        // Creates the file or overwrites an existing one, writing each record as
                        // one line; an I/O or path exception is caught, and its message is logged.
                        File.WriteAllLines(aFileName, records);
                        FireLog("Write to file: '" + aFileName + "' succes");
                        result = true;
                    }
                    catch (Exception Ex)
                    {
                        FireLog("Write to file: '" + aFileName + "' failed, Exception: " + Ex.Message);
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
                FireLog("Connect failed");
                result = false;
            }
            FireLog("End Export");
            // Removing a new delegate works because delegate equality compares target and method,
            // so this detaches the handler added above.
            api.OnLog -= new LogEventHandler(OnLogAfasOnlineSoapInstance);
            api.OnProgress -= new ProgressEventHandler(OnProgressAfasOnlineSoapInstance);
            return result;
        }

        /// <summary>
        /// Returns GetCommaTextRecords' text for aCount after a successful connect, or an empty
        /// string if connecting fails, so the caller can tell the two apart only from the log.
        /// </summary>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string result = "";

            AfasOnlineSoapInstance api = new AfasOnlineSoapInstance();
            api.OnLog += new LogEventHandler(OnLogAfasOnlineSoapInstance);
            api.OnProgress += new ProgressEventHandler(OnProgressAfasOnlineSoapInstance);
            if (api.Connect(_environmentId, _userId, _password))
            {
                FireLog("Connect success");
                result = api.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("Connect failed");
                result = "";
            }
            FireLog("End RequestData");
            api.OnLog -= new LogEventHandler(OnLogAfasOnlineSoapInstance);
            api.OnProgress -= new ProgressEventHandler(OnProgressAfasOnlineSoapInstance);
            return result;
        }

        /// <summary>
        /// For example "environmentid=e1,userid=u,password=p=q" sets the password to "p=q". Keys
        /// are matched case-sensitively, a value cannot hold a comma, and a key missing from the
        /// string leaves its earlier value in place.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> settingsMap = new Dictionary<string, string>();

            foreach (string keyvalue in aSettings.Split(','))
            {
                // Each comma-separated entry is split at its first '=', so a value may hold '='. An
                // entry without one (an empty string or a trailing comma, for example) is skipped,
                // and a key given twice keeps its last value.
                string[] pair = keyvalue.Split(new char[] { '=' }, 2);
                if (pair.Length == 2) settingsMap[pair[0]] = pair[1];
            }
            if (settingsMap.ContainsKey("environmentid")) _environmentId = settingsMap["environmentid"];
            if (settingsMap.ContainsKey("userid")) _userId = settingsMap["userid"];
            if (settingsMap.ContainsKey("password")) _password = settingsMap["password"];

        }

        /// <summary>
        /// Returns an empty string on success and the failure message otherwise; only log events
        /// are forwarded, since a test does no export.
        /// </summary>
        public string Test()
        {
            string returnvalue = "";
            FireLog("Starting test");
            
            AfasOnlineSoapInstance api = new AfasOnlineSoapInstance();
            api.OnLog += new LogEventHandler(OnLogAfasOnlineSoapInstance);
            if (api.Connect(_environmentId, _userId, _password))
            {
                FireLog("Connect success");
            }
            else
            {
                returnvalue = "Communication failed. Please check your credentials.";
                FireLog("Test unsuccesfull: " + returnvalue);
            }
            api.OnLog -= new LogEventHandler(OnLogAfasOnlineSoapInstance);
            return returnvalue;
        }

        /// <summary>
        /// Raised to COM clients through the IAfasOnlineApiEvents source interface as well as to
        /// .NET subscribers.
        /// </summary>
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        private void OnProgressAfasOnlineSoapInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }
        private void OnLogAfasOnlineSoapInstance(string Log)
        {
            FireLog(Log);
        }
        /// <summary>
        /// An exception thrown by a client's handler is swallowed, so it never interrupts the
        /// export that raised the event.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (OnProgress != null)
                    OnProgress(ExportIndex, RecordCount);
            }
            catch
            { }
        }

        /// <summary>
        /// Each message gets a local-time prefix formatted with DateTime.Now.ToString() in the
        /// current culture, and a failing handler is ignored as in FireProgress.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                    OnLog(DateTime.Now.ToString() + ": " +  Log);
            }
            catch
            { }
        }
    }


}
