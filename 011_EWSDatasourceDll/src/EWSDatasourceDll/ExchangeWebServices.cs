/*
 * Offers the contacts folder of an Exchange mailbox to a COM host as a datasource. SetSettings
 * keeps a username, password and service address. Test, RequestData and ExportData each create a
 * new ExchangeWebServicesInstance and bind it with those settings. That instance's log (and, in
 * RequestData and ExportData, its progress) is forwarded through FireLog and FireProgress, and
 * detached again before the call returns. Results are reported as return values and log lines,
 * never as exceptions from the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EWSDatasourceDll
{
    [ComVisible(true)]
    [ProgId("ExchangeWebServices")]
    [Guid("6A1658CF-DAC7-4107-BA1E-F9CF7BFCE122")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IExchangeWebServicesEvents))]
    public class ExchangeWebServices : IExchangeWebServices
    {
        public event ProgressEventHandler OnProgress;

        public event LogEventHandler OnLog;

        bool _connected = false;
        int _exportindex = -1;
        int _recordcount = -1;

        private string _username = "";
        private string _password = "";
        private string _serviceurl = "";

        public bool Connected { get { return _connected; } }
        public int ExportIndex { get { return _exportindex; } }
        public int RecordCount { get { return _recordcount; } }

        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");
            bool result = false;

            ExchangeWebServicesInstance instance = new ExchangeWebServicesInstance();
            instance.OnLog += new LogEventHandler(OnLogExchangeWebServicesInstance);
            instance.OnProgress += new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            // Short-circuit: the contacts folder is bound only after the service binding succeeds.
            // A failure of either step takes the else branch.
            if (instance.GetServiceBinding(_username, _password, _serviceurl) && instance.BindContactsFolder())
            {
                FireLog("GetServiceBinding success");
                // Asks for at most 1000000 records. Null means that reading failed.
                List<string> records = instance.GetRecords(1000000);

                if (records != null)
                {
                    FireLog("GetRecords success");
                    FireLog("Write to file: '" + aFileName + "'");

                    try
                    {
                        // Overwrites the file, with one record per line.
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
                FireLog("GetServiceBinding failed");
                result = false;
            }

            FireLog("End Export");

            // A new delegate for the same method and target compares equal, so these lines remove
            // the handlers that were added above.
            instance.OnLog -= new LogEventHandler(OnLogExchangeWebServicesInstance);
            instance.OnProgress -= new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            return result;
        }

        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string result = "";

            ExchangeWebServicesInstance instance = new ExchangeWebServicesInstance();
            instance.OnLog += new LogEventHandler(OnLogExchangeWebServicesInstance);
            instance.OnProgress += new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            if (instance.GetServiceBinding(_username, _password, _serviceurl) && instance.BindContactsFolder())
            {
                FireLog("GetServiceBinding success");
                // The string comes back as the instance builds it. A failed binding gives an empty
                // string instead.
                result = instance.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("GetServiceBinding failed");
                result = "";
            }

            FireLog("End RequestData");

            instance.OnLog -= new LogEventHandler(OnLogExchangeWebServicesInstance);
            instance.OnProgress -= new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            return result;
        }

        /// <summary>
        /// Comma-separated name=value pairs, as EWSCOMServer's Connect reads them; an empty serviceurl means autodiscover.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();

            // Entries are split on commas, so a value cannot contain a comma.
            foreach (string entry in aSettings.Split(','))
            {
                // The split stops at the first '=', so "password=a=b" keeps "a=b". An entry
                // without '=' throws, and a repeated name makes Add throw.
                string[] pair = entry.Split(new char[] { '=' }, 2);
                settings.Add(pair[0], pair[1]);
            }

            // Names are matched case-sensitively. A name that is not given keeps its earlier
            // value, which starts as "".
            if (settings.ContainsKey("username"))
                _username = settings["username"];

            if (settings.ContainsKey("password"))
                _password = settings["password"];

            if (settings.ContainsKey("serviceurl"))
                _serviceurl = settings["serviceurl"];
        }

        /// <summary>
        /// Returns an empty string when the binding and the contacts folder both succeed; otherwise the message to show the user.
        /// </summary>
        public string Test()
        {
            string result = "";

            FireLog("Starting test");

            ExchangeWebServicesInstance instance = new ExchangeWebServicesInstance();
            // Only the log is forwarded here, because Test reads no records.
            instance.OnLog += new LogEventHandler(OnLogExchangeWebServicesInstance);

            if (instance.GetServiceBinding(_username, _password, _serviceurl))
            {
                FireLog("GetServiceBinding success");

                if (!instance.BindContactsFolder())
                {
                    // The binding worked but the folder did not, so the message points at the
                    // credentials rather than at the address.
                    result = "Test failed. Please check your credentials";
                    FireLog("Test unsuccesfull: " + result);
                }
            }
            else
            {
                result = "Communication failed. Please check your username and serviceurl settings.";
                FireLog("Test unsuccesfull: " + result);
            }

            instance.OnLog -= new LogEventHandler(OnLogExchangeWebServicesInstance);

            return result;
        }

        private void OnProgressExchangeWebServicesInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        private void OnLogExchangeWebServicesInstance(string Log)
        {
            FireLog(Log);
        }

        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            // Any exception from a host handler is swallowed, so it never interrupts the export or
            // reaches the caller.
            try
            {
                if (OnProgress != null)
                    OnProgress(ExportIndex, RecordCount);
            }
            catch
            {
            }
        }

        protected virtual void FireLog(string Log)
        {
            try
            {
                // Every host log line is prefixed with the local time in the current culture's
                // format.
                if (OnLog != null)
                    OnLog(DateTime.Now.ToString() + ": " + Log);
            }
            catch
            {
            }
        }
    }
}
