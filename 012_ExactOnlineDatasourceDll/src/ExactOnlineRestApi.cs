using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ExactOnlineDatasourceDll
{
    /// <summary>
    /// Each public call builds a new ExactOnlineRestInstance from the current token and base
    /// address, so no connection state is kept between calls.
    /// </summary>
    [Guid("C00FA257-8156-4DFD-B6CC-3B99C3BFB86B"), ClassInterface(ClassInterfaceType.None)]
    [ProgId("ExactOnlineRestApi")]
    [ComSourceInterfaces(typeof(IExactOnlineRestApiEvents))]
    [ComVisible(true)]
    public class ExactOnlineRestApi : IExactOnlineRestApi
    {
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        private string _refreshtoken = "";
        private string _baseUri = "";

        public ExactOnlineRestApi()
        {

        }

        ~ExactOnlineRestApi()
        {

        }

        /// <summary>
        /// do Actual exports
        /// </summary>
        /// <param name="aFileName">Filename to write to</param>
        /// <returns>true if good</returns>
        public bool ExportData(string aFileName)
        {
            // Stays false on every path except a successful write, including a failed test and an
            // empty division.
            bool result = false;

            FireLog("Start ExportData");

            if (String.IsNullOrEmpty(_refreshtoken))
            {
                FireLog("Failed RequestData");
                return false;
            }

            ExactOnlineRestInstance instance = new ExactOnlineRestInstance(_baseUri, _refreshtoken);
            // Instance events are relayed to this object's COM events, so a client sees one log
            // stream with timestamps added by FireLog.
            instance.OnLog += new LogEventHandler(OnLogExactOnlineRestInstance);
            instance.OnProgress += new ProgressEventHandler(OnProgressExactOnlineRestInstance);

            if (instance.Test())
            {
                String currentDivision = instance.CurrentDivision();

                FireLog("Current Division: " + currentDivision);

                // An empty division means the token is accepted but API calls cannot be made. Test
                // reports that case as a separate message.
                if (!String.IsNullOrEmpty(currentDivision))
                {
                    List<string> data = instance.GetRecords();

                    if (data != null)
                    {
                        FireLog("GetRecords success");

                        FireLog("Write to file: '" + aFileName + "'");
                        try
                        {
                            // WriteAllLines replaces an existing file. Any IO error is logged and
                            // turned into a false result rather than passed to the COM caller.
                            System.IO.File.WriteAllLines(aFileName, data);
                            FireLog("Write to file: '" + aFileName + "' succes");

                            result = true;
                        }
                        catch (Exception exception)
                        {
                            FireLog("Write to file: '" + aFileName + "' failed, Exception: " + exception.Message);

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
                    FireLog("No CurrentDivision");
                }
            }
            else
            {
                FireLog("Test failed");
            }

            // Removing with a new delegate still works because delegates with the same target and
            // method compare equal. Unhooking after the work means the instance sends no more
            // events once this call returns.
            instance.OnProgress -= new ProgressEventHandler(OnProgressExactOnlineRestInstance);
            instance.OnLog -= new LogEventHandler(OnLogExactOnlineRestInstance);

            FireLog("End ExportData");

            return result;
        }

        /// <summary>
        /// Call to actually do the request
        /// </summary>
        /// <param name="aCount">Number of recores to receive in one request</param>
        /// <returns>CommaText, null when no token is set</returns>
        public string RequestData(int aCount)
        {
            string commaText = "";

            FireLog("Start RequestData");

            if (String.IsNullOrEmpty(_refreshtoken))
            {
                FireLog("Failed RequestData");
                return null;
            }

            ExactOnlineRestInstance instance = new ExactOnlineRestInstance(_baseUri, _refreshtoken);
            instance.OnLog += new LogEventHandler(OnLogExactOnlineRestInstance);
            instance.OnProgress += new ProgressEventHandler(OnProgressExactOnlineRestInstance);

            if (instance.Test())
            {
                String currentDivision = instance.CurrentDivision();

                FireLog("Current Division: " + currentDivision);

                if (!String.IsNullOrEmpty(currentDivision))
                {
                    // commaText stays empty when the test fails, there is no division or a request
                    // fails, so the caller gets "" in those cases and null only when no token is set.
                    commaText = instance.GetCommaText(aCount);
                }
                else
                {
                    FireLog("No CurrentDivision");
                }
            }
            else
            {
                FireLog("Test failed");
            }

            instance.OnProgress -= new ProgressEventHandler(OnProgressExactOnlineRestInstance);
            instance.OnLog -= new LogEventHandler(OnLogExactOnlineRestInstance);

            FireLog("End RequestData");

            return commaText;
        }

        /// <summary>
        /// set the settings (token and baseuri)
        /// </summary>
        /// <param name="aSettings">'token=tokenhere,baseuri=urihere'</param>
        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            foreach (string item in aSettings.Split(','))
            {
                // Each item must contain '=', or indexing [1] throws. Only the first '=' splits, so a
                // value may hold '=' itself. A repeated key makes Dictionary.Add throw, and the
                // settings already stored stay unchanged.
                string[] pair = item.Split(new char[] { '=' }, 2);
                dict.Add(pair[0], pair[1]);
            }


            // Keys are case-sensitive and unknown keys are ignored. A key left out keeps the value
            // from an earlier call.
            if (dict.ContainsKey("token"))
            {
                _refreshtoken = dict["token"];

            }

            if (dict.ContainsKey("baseuri"))
            {
                _baseUri = dict["baseuri"];
            }
        }

        /// <summary>
        /// Test if the supplied token works
        /// </summary>
        /// <returns>Empty when working, otherwise user readable string (error)</returns>
        public string Test()
        {
            String result = "";

            FireLog("Start Test");

            if (String.IsNullOrEmpty(_refreshtoken))
            {
                // Returns before any instance is built. On this path no "End Test" line is logged.
                return "No valid token supplied, please authorize.";
            }

            ExactOnlineRestInstance instance = new ExactOnlineRestInstance(_baseUri, _refreshtoken);
            instance.OnLog += new LogEventHandler(OnLogExactOnlineRestInstance);

            if (instance.Test())
            {
                String currentDivision = instance.CurrentDivision();

                FireLog("Current Division: " + currentDivision);

                // not all users have right to make API calls, but get get token!
                if (String.IsNullOrEmpty(currentDivision))
                {
                    result = "Unable to call Exact Online API functions.";
                }
            }
            else
            {
                result = "Unable to contact Exact Online API.";
            }

            instance.OnLog -= new LogEventHandler(OnLogExactOnlineRestInstance);

            FireLog("End Test");

            return result;
        }

        /// <summary>
        /// Redirect progress
        /// </summary>
        /// <param name="ExportIndex"></param>
        /// <param name="RecordCount"></param>
        void OnProgressExactOnlineRestInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        /// <summary>
        /// Redirect log event (pass to COM Event sink)
        /// </summary>
        /// <param name="Log">String to log</param>
        void OnLogExactOnlineRestInstance(string Log)
        {
            FireLog(Log);
        }

        /// <summary>
        /// Progress happened, so we call Progress Event
        /// </summary>
        /// <param name="ExportIndex"></param>
        /// <param name="RecordCount"></param>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            // Exceptions from COM event sinks are swallowed so a failing client handler cannot
            // stop an export or request.
            try
            {
                if (OnProgress != null)
                    OnProgress.Invoke(ExportIndex, RecordCount);
            }
            catch
            {
            }

        }
        /// <summary>
        /// Log fired, so we call Log event,
        /// prepend DateTime since C++ Execute is just a virtual void without DateTime prepended
        /// </summary>
        /// <param name="Log"></param>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                    OnLog.Invoke(DateTime.Now.ToString() + ": " + Log);
            }
            catch
            {
            }
        }
    }
}
