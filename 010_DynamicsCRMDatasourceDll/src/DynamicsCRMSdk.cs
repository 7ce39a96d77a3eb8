/*
 * Exposes a CRM record source to COM clients. Clients first call SetSettings to store the
 * username, password and service url. They then call ExportData, RequestData or Test. Each of
 * these builds a fresh DynamicsCRMSdkInstance, forwards its log and progress events through this
 * object's own events, logs in with the stored credentials, and unsubscribes before returning. No
 * connection is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DynamicsCRMDatasourceDll
{
    /// <summary>
    /// ClassInterfaceType.None exposes only the IDynamicsCRMSdk interface to COM, and
    /// ComSourceInterfaces publishes OnProgress and OnLog as COM connection-point events described
    /// by IDynamicsCRMSdkEvents.
    /// </summary>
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

        /// <summary>
        /// Credentials start empty and change only through SetSettings; every operation passes them
        /// as they stand to EnterCredentials.
        /// </summary>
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

        /// <summary>
        /// Returns true only when all three steps succeed in turn: the credentials are accepted,
        /// GetRecordsList returns a non-null list, and the file write completes. Every other path
        /// logs the failing step and returns false.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");
            bool result = false;

            DynamicsCRMSdkInstance instance = new DynamicsCRMSdkInstance();
            instance.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            instance.OnProgress += new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            if (instance.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");
                List<string> records = instance.GetRecordsList(1000000);

                if (records != null)
                {
                    FireLog("GetRecords success");
                    FireLog("Write to file: '" + aFileName + "'");

                    try
                    {
                        // Writes one record per line and replaces any existing file. A write
                        // exception is caught and logged, so the COM caller sees false rather than
                        // an error.
                        System.IO.File.WriteAllLines(aFileName, records);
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

            // Removing a newly built delegate still detaches the one added earlier, because
            // delegates compare equal when their target and method match.
            instance.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            instance.OnProgress -= new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            return result;
        }

        /// <summary>
        /// Returns whatever GetCommaTextRecords gives for aCount, or an empty string when login
        /// fails.
        /// </summary>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string result = "";

            DynamicsCRMSdkInstance instance = new DynamicsCRMSdkInstance();
            instance.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            instance.OnProgress += new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            if (instance.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");
                result = instance.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("EnterCredentials failed");
                result = "";
            }

            FireLog("End RequestData");

            instance.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            instance.OnProgress -= new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            return result;
        }

        /// <summary>
        /// Keys must match exactly, and unknown keys are ignored. A key that is missing leaves the
        /// earlier value in place. For example, "username=a,password=b=c" stores "a" and "b=c".
        /// </summary>
        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            // Settings arrive as comma-separated name=value pairs, so no value may contain a
            // comma. Only the first '=' splits, so a value may contain '=' itself.
            string[] entries = aSettings.Split(',');

            foreach (var entry in entries)
            {
                // An entry without '=' gives a one-element array, so keyValue[1] throws. A
                // repeated key makes Add throw, and the exception reaches the caller before any
                // field is updated.
                var keyValue = entry.Split(new char[] { '=' }, 2);
                settings.Add(keyValue[0], keyValue[1]);
            }

            if (settings.ContainsKey("username"))
                _username = settings["username"];

            if (settings.ContainsKey("password"))
                _password = settings["password"];

            if (settings.ContainsKey("serviceurl"))
                _serviceurl = settings["serviceurl"];
        }

        /// <summary>
        /// Returns an empty string on success and a message for the user on failure. Only OnLog is
        /// relayed here, so no progress events are raised during a test.
        /// </summary>
        public string Test()
        {
            string result = "";

            FireLog("Starting test");

            DynamicsCRMSdkInstance instance = new DynamicsCRMSdkInstance();
            instance.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);

            if (instance.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");

                FireLog("Test Getrecord");
                // Fetches a single record as a cheap check that the login gives read access.
                List<string> records = instance.GetRecordsList(1);

                // Login succeeded, so a null list is reported to the user as a credentials
                // problem.
                if (records == null)
                {
                    result = "Test failed. Please check your credentials";
                    FireLog("Test unsuccesfull: " + result);
                }
            }
            else
            {
                result = "Communication failed. Make sure that Windows Identity Framework KB974405 is installed. Also check your serviceurl settings.\n\nThe Organization Service url can be found in Dynamics CRM Online via:\nSettings > Customizations > Developer Resources";
                FireLog("Test unsuccesfull: " + result);
            }

            instance.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);

            return result;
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
        /// A null check skips the call when there are no subscribers. Any exception from a
        /// subscriber is swallowed so that a faulty event sink cannot abort the running operation.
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
        /// Each message gets a prefix of the local time, formatted by DateTime.ToString in the
        /// current culture, followed by ": ". Subscriber exceptions are discarded, as in
        /// FireProgress.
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
