/*
 * Exposes a COM-visible object that fetches records from a GetConnector SOAP service and either
 * writes them to a file or returns a preview as comma text. SetSettings must be called first to
 * fill the server and credential fields. Each call to ExportData, RequestData or Test then creates
 * its own AfasProfit2014SoapInstance, connects it with those fields and drops it when done. While
 * an instance works, its log and progress events are passed on through this object's OnLog and
 * OnProgress, so a COM client receives them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AfasProfit2014DatasourceDll
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients see only IAfasProfit2014Api, and
    /// ComSourceInterfaces lets them receive OnProgress and OnLog through IAfasProfit2014ApiEvents.
    /// </summary>
    [ProgId("AfasProfit2014Api"), ClassInterfaceAttribute(ClassInterfaceType.None), ComSourceInterfaces(typeof(IAfasProfit2014ApiEvents))]      
    [Guid("DAC43056-BB92-4AF4-85AE-B730474B2D08"), ComVisible(true)]
    public class AfasProfit2014Api : IAfasProfit2014Api
    {

        #region "Properties"


        private int _exportindex = -1;
        private int _recordcount = -1;
        
        private bool _connected = false;



        
        public bool Connected
        {
          get
          {
            return _connected;
          }
        }
        
        public int ExportIndex
        {
          get
          {
            return _exportindex;
          }
        }
        
        public int RecordCount
        {
          get
          {
            return _recordcount;
          }
        }
        #endregion

        #region "Events"
        public event ProgressEventHandler OnProgress;

        /// <summary>
        /// Any exception thrown by a subscriber is swallowed, so a failing handler cannot abort an
        /// export in progress.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try{
                if(OnProgress != null){
                    OnProgress(ExportIndex, RecordCount);
                }
            }catch{
                //do not fire events inside the DLL in an event for the UI
            }
        }

        public event LogEventHandler OnLog;

        /// <summary>
        /// Prefixes each message with the local time, formatted by the current culture's
        /// DateTime.ToString. Subscriber exceptions are swallowed here as well.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try{
            if(OnLog != null){
                OnLog(DateTime.Now.ToString() +  ": " + Log);
            }
            }catch{
                //do not fire events inside the DLL in an event for the UI
            }
        }

        #endregion  

        #region "Variables"
        private string _environmentId = "";
        private string _userId = "";
        private string _password = "";
        private string _connectorId = "";
        /// <summary>
        /// Used when the settings give no server. An empty server value instead leaves the proxy's
        /// existing Url in place; see Connect.
        /// </summary>
        private string _server = "localhost";
        #endregion


        #region "Public Functions"
        public AfasProfit2014Api() 
        {
            
        }
        
        ~AfasProfit2014Api() {}

        /// <summary>
        /// Returns true only when Connect succeeds and WriteRecordsToFile reports success. A
        /// connection failure is logged and yields false, and WriteRecordsToFile is never called,
        /// so the file is not touched.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");
            bool result = false;

            AfasProfit2014SoapInstance instance = new AfasProfit2014SoapInstance();
            instance.OnLog += new LogEventHandler(this.OnLogAfasProfit2014SoapInstance);
            instance.OnProgress += new ProgressEventHandler(this.OnProgressAfasProfit2014SoapInstance);

            


            if(instance.Connect(_server, _environmentId, _userId, _password)){
                FireLog("Connect success");

                FireLog("Write to file: " + aFileName);
                result = instance.WriteRecordsToFile(aFileName);

                if(result)
                {
                    FireLog("Write to file success.");
                }else
                {
                    FireLog("Write to file failed.");
                }

               
            }else
            {
                FireLog("Connect failed");
                result = false;
            }

            FireLog("End Export");
            // Removing a newly created delegate works because delegates compare equal by target
            // and method, so this detaches the handlers added above.
            instance.OnLog -= new LogEventHandler(this.OnLogAfasProfit2014SoapInstance);
            instance.OnProgress -= new ProgressEventHandler(this.OnProgressAfasProfit2014SoapInstance);
            return result;
        }

        /// <summary>
        /// Request the first x records and return then sorted as comma separated string.
        /// </summary>
        /// <param name="aCount"></param>
        /// <returns></returns>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string result = "";

            AfasProfit2014SoapInstance instance = new AfasProfit2014SoapInstance();
            instance.OnLog += new LogEventHandler(this.OnLogAfasProfit2014SoapInstance);
            instance.OnProgress += new ProgressEventHandler(this.OnProgressAfasProfit2014SoapInstance);
        

            if (instance.Connect(_server, _environmentId, _userId, _password))
            {
                FireLog("Connect success");

                // May be null when GetCommaTextRecords catches an exception, so callers must
                // handle null as well as the empty string returned on connection failure.
                result = instance.GetCommaTextRecords(aCount);
                
            }
            else
            {
                FireLog("Connect failed");
                result = "";
            }



            FireLog("End RequestData");
            instance.OnLog -= new LogEventHandler(this.OnLogAfasProfit2014SoapInstance);
            instance.OnProgress -= new ProgressEventHandler(this.OnProgressAfasProfit2014SoapInstance);
            return result;
        }

        /// <summary>
        /// Parses a string such as server=host,userid=u,password=p=1. Pairs are split on commas and
        /// each pair only on its first '=', so the password here is p=1. Pairs without '=' are
        /// ignored, a repeated key keeps its last value, keys match case-sensitively and values
        /// cannot contain commas. Keys that are left out keep their earlier values.
        /// </summary>
        public void SetSettings(string aSettings)
        {          
            Dictionary<string, string> set = new Dictionary<string, string>();

            foreach (string pair in aSettings.Split(','))
            {
                string[] keyValue = pair.Split(new char[] { '=' }, 2);
                if (keyValue.Length == 2)
                {
                    set[keyValue[0]] = keyValue[1];
                }
            }

            if (set.ContainsKey("connectorid"))
            {
                _connectorId = set["connectorid"];
            }

            if (set.ContainsKey("environmentid"))
            {
                _environmentId = set["environmentid"];
            }

            if (set.ContainsKey("userid"))
            {
                _userId = set["userid"];
            }

            if (set.ContainsKey("password"))
            {
                _password = set["password"];
            }

            if (set.ContainsKey("server"))
            {
                _server = set["server"];
            }

           
        }

        /// <summary>
        /// Returns an empty string on success and a message on failure. Only log events are
        /// forwarded, since the probe in Connect reports no progress.
        /// </summary>
        public string Test()
        {
            string result="";

            FireLog("Starting test");

            
            AfasProfit2014SoapInstance instance = new AfasProfit2014SoapInstance();
            instance.OnLog += new LogEventHandler(this.OnLogAfasProfit2014SoapInstance);
    
            if (instance.Connect(_server, _environmentId, _userId, _password)) {
                FireLog("Connect success");
            } else
            {
                result = "Communication failed. Please check your credentials and BravaLor connector.";
                FireLog("Test unsuccesfull: " + result);
            }
           
            instance.OnLog -= new LogEventHandler(this.OnLogAfasProfit2014SoapInstance);


            return result;
        }
        #endregion


        #region "Private Functions"
        /// <summary>
        /// These handlers are attached to each short-lived instance and forward values unchanged,
        /// so progress throttling happens inside the instance.
        /// </summary>
        private void OnProgressAfasProfit2014SoapInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }
        
        private void OnLogAfasProfit2014SoapInstance(string Log)
        {
            FireLog(Log);
        }
        #endregion
    }
}
