using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DynamicsCRMDatasourceDll
{
    [ComVisible(true)]
    [ProgId("DynamicsCRMSdk")]
    [Guid("A7B90070-8600-4977-B36F-BBB98C16EF1F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDynamicsCRMSdkEvents))]
    public class DynamicsCRMSdk : IDynamicsCRMSdk
    {
        public event ProgressEventHandler OnProgress;

        public event LogEventHandler OnLog;

        bool _connected = false;
        int _exportindex = -1;
        int _recordcount = -1;

        private string _username = "";
        private string _password = "";
        private string _serviceurl = "";

        #region constructor/destructor

        public DynamicsCRMSdk()
        {
        }

        ~DynamicsCRMSdk()
        {
        }

        #endregion constructor/destructor

        #region methods

        public bool Connected { get { return _connected; } }
        public int ExportIndex { get { return _exportindex; } }
        public int RecordCount { get { return _recordcount; } }

        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");
            bool r = false;

            DynamicsCRMSdkInstance i = new DynamicsCRMSdkInstance();
            i.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            i.OnProgress += new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            if (i.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");
                // Fetches at most one million records. Null means the fetch failed, while an empty
                // list still writes an empty file.
                List<string> l = i.GetRecordsList(1000000);

                if (l != null)
                {
                    FireLog("GetRecords success");
                    FireLog("Write to file: '" + aFileName + "'");

                    try
                    {
                        System.IO.File.WriteAllLines(aFileName, l);
                        FireLog("Write to file: '" + aFileName + "' succes");

                        r = true;
                    }
                    catch (Exception ex)
                    {
                        FireLog("Write to file: '" + aFileName + "' failed, Exception: " + ex.Message);
                        r = false;
                    }
                }
                else
                {
                    FireLog("GetRecords failed");
                    r = false;
                }
            }
            else
            {
                FireLog("EnterCredentials failed");
                r = false;
            }

            FireLog("End Export");

            // Removing a newly created delegate works because delegates with the same target and
            // method compare equal.
            i.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            i.OnProgress -= new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            return r;
        }

        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string r = "";

            DynamicsCRMSdkInstance i = new DynamicsCRMSdkInstance();
            i.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            i.OnProgress += new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            if (i.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");
                r = i.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("EnterCredentials failed");
                r = "";
            }

            FireLog("End RequestData");

            i.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            i.OnProgress -= new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            return r;
        }

        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            // Settings arrive as comma-separated name=value pairs, so no value may contain a
            // comma. Only the first '=' splits, so a value may contain '=' itself.
            string[] p = aSettings.Split(',');

            foreach (var s in p)
            {
                var x = s.Split(new char[] { '=' }, 2);
                // An empty string or a pair without '=' throws IndexOutOfRangeException, and a
                // repeated name makes Add throw. Either way, all three fields stay unchanged.
                d.Add(x[0], x[1]);
            }

            // Names not supplied keep their previous values, so settings can be sent over several
            // calls.
            if (d.ContainsKey("username"))
                _username = d["username"];

            if (d.ContainsKey("password"))
                _password = d["password"];

            if (d.ContainsKey("serviceurl"))
                _serviceurl = d["serviceurl"];
        }

        /// <summary>
        /// Returns an empty string when sign-in and a one-record fetch both succeed. Any other
        /// result is the message to show the user.
        /// </summary>
        public string Test()
        {
            string r = "";

            FireLog("Starting test");

            DynamicsCRMSdkInstance i = new DynamicsCRMSdkInstance();
            i.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);

            if (i.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");

                FireLog("Test Getrecord");
                List<string> l = i.GetRecordsList(1);

                if (l == null)
                {
                    r = "Test failed. Please check your credentials";
                    FireLog("Test unsuccesfull: " + r);
                }
            }
            else
            {
                r = "Communication failed. Make sure that Windows Identity Framework KB974405 is installed. Also check your serviceurl settings.\n\nThe Organization Service url can be found in Dynamics CRM Online via:\nSettings > Customizations > Developer Resources";
                FireLog("Test unsuccesfull: " + r);
            }

            i.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);

            return r;
        }

        #endregion methods

        #region event listeners

        private void OnProgressDynamicsCRMSdkInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        private void OnLogDynamicsCRMSdkInstance(string Log)
        {
            FireLog(Log);
        }

        #endregion event listeners

        #region private eventfire methods

        /// <summary>
        /// Swallows handler exceptions like FireLog, so progress reporting never stops the work.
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
        /// Exceptions from the client's handler are swallowed so a failing listener cannot abort an
        /// export or test. The timestamp uses the current culture's format.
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

        #endregion private eventfire methods
    }
}
