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
            bool r = false;

            ExchangeWebServicesInstance i = new ExchangeWebServicesInstance();
            i.OnLog += new LogEventHandler(OnLogExchangeWebServicesInstance);
            i.OnProgress += new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            if (i.GetServiceBinding(_username, _password, _serviceurl) && i.BindContactsFolder())
            {
                FireLog("GetServiceBinding success");
                List<string> l = i.GetRecords(1000000);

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
                FireLog("GetServiceBinding failed");
                r = false;
            }

            FireLog("End Export");

            i.OnLog -= new LogEventHandler(OnLogExchangeWebServicesInstance);
            i.OnProgress -= new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            return r;
        }

        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string r = "";

            ExchangeWebServicesInstance i = new ExchangeWebServicesInstance();
            i.OnLog += new LogEventHandler(OnLogExchangeWebServicesInstance);
            i.OnProgress += new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            if (i.GetServiceBinding(_username, _password, _serviceurl) && i.BindContactsFolder())
            {
                FireLog("GetServiceBinding success");
                r = i.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("GetServiceBinding failed");
                r = "";
            }

            FireLog("End RequestData");

            i.OnLog -= new LogEventHandler(OnLogExchangeWebServicesInstance);
            i.OnProgress -= new ProgressEventHandler(OnProgressExchangeWebServicesInstance);

            return r;
        }

        /// <summary>
        /// Comma-separated name=value pairs, as EWSCOMServer's Connect reads them; an empty serviceurl means autodiscover.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();

            foreach (string s in aSettings.Split(','))
            {
                string[] pair = s.Split(new char[] { '=' }, 2);
                d.Add(pair[0], pair[1]);
            }

            if (d.ContainsKey("username"))
                _username = d["username"];

            if (d.ContainsKey("password"))
                _password = d["password"];

            if (d.ContainsKey("serviceurl"))
                _serviceurl = d["serviceurl"];
        }

        /// <summary>
        /// Returns an empty string when the binding and the contacts folder both succeed; otherwise the message to show the user.
        /// </summary>
        public string Test()
        {
            string r = "";

            FireLog("Starting test");

            ExchangeWebServicesInstance i = new ExchangeWebServicesInstance();
            i.OnLog += new LogEventHandler(OnLogExchangeWebServicesInstance);

            if (i.GetServiceBinding(_username, _password, _serviceurl))
            {
                FireLog("GetServiceBinding success");

                if (!i.BindContactsFolder())
                {
                    r = "Test failed. Please check your credentials";
                    FireLog("Test unsuccesfull: " + r);
                }
            }
            else
            {
                r = "Communication failed. Please check your username and serviceurl settings.";
                FireLog("Test unsuccesfull: " + r);
            }

            i.OnLog -= new LogEventHandler(OnLogExchangeWebServicesInstance);

            return r;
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
                if (OnLog != null)
                    OnLog(DateTime.Now.ToString() + ": " + Log);
            }
            catch
            {
            }
        }
    }
}
