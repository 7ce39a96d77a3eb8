/*
 * Exposes the Teamleader datasource to COM clients through the DelphiComDll base class.
 * SetSettings turns a comma-separated key=value string into the JSON held in JsonSettings.
 * ExportData, RequestData and Test each build a new datasource from that JSON, so they only see
 * the group and secret after a successful SetSettings call. Each of these methods routes the
 * datasource's log events, and for export and preview also its progress events, to the base
 * handlers. Exceptions are caught and turned into a false, null or message return value.
 */
using System;
using System.Collections.Generic;
using BravaLor.Datasources.DelphiComDll;
using System.Runtime.InteropServices;
using BravaLor.Datasources.Interface;
using Newtonsoft.Json;

namespace TeamleaderDatasourceDll
{
    /**
    * <summary> 
    * COM visible DelphiComDll class for Teamleader datasource.
    * </summary>
    */
    [Guid("0306344E-9EA5-44B5-958C-977494FC22FA")]
    [ProgId("Teamleader")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IDatasourceDelphiComDllEvents))]
    public class TeamleaderDatasourceDelphiComDll : DatasourceDelphiComDll
    {
        /// <summary>
        /// Test returns these messages: this one for an authorization failure, the next for other
        /// datasource exceptions, and the last for any other exception.
        /// </summary>
        private const string MessageDatasourceNotAuthorizedException = "Failed to connect. Please check the API token and the correct uri in format https://xxxxxxx.highrisehq.com";
        private const string MessageDatasourceException = "A problem occured in the Highrise API datasource. Please re-install or update the software.";
        private const string MessageException = "An unexpected error occured while connecting to Highrise API. Please re-install or update the software.";

        /// <summary>
        /// Writes the datasource output to aFileName and returns the datasource's own result. An
        /// exception is logged and gives false. No datasource state is kept between calls; only
        /// JsonSettings carries over.
        /// </summary>
        public override bool ExportData(string aFileName)
        {
            bool bRetVal;

            try
            {
                fireLog("Start ExportData");
                BravaLor.Datasources.Teamleader.TeamleaderDatasource ds = new BravaLor.Datasources.Teamleader.TeamleaderDatasource(JsonSettings);
                ds.OnLog += new BravaLor.Datasources.Datasource.DatasourceLogEventHandler(datasource_OnLog);
                ds.OnProgress += new BravaLor.Datasources.Datasource.DatasourceProgressEventHandler(datasource_OnProgress);

                fireLog("Get Export to file: \"" + aFileName + "\"");
                bRetVal = ds.DelphiComDllToFile(aFileName);
                // A false result is logged here and still passed back to the caller unchanged.
                if (!bRetVal)
                {
                    fireLog("Failed to export data to file: \"" + aFileName + "\".");
                }
                return bRetVal;
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing ExportData(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns a preview of aCount records from the datasource. An exception gives null, which
        /// a caller cannot tell apart from a null preview.
        /// </summary>
        public override String RequestData(int aCount)
        {
            string sRetVal;

            try
            {
                fireLog("Start RequestData");
                BravaLor.Datasources.Teamleader.TeamleaderDatasource ds = new BravaLor.Datasources.Teamleader.TeamleaderDatasource(JsonSettings);
                ds.OnLog += new BravaLor.Datasources.Datasource.DatasourceLogEventHandler(datasource_OnLog);
                ds.OnProgress += new BravaLor.Datasources.Datasource.DatasourceProgressEventHandler(datasource_OnProgress);

                fireLog("Get Preview.");
                sRetVal = ds.DelphiComDllPreview(aCount);
                // A null or empty preview is only logged as a warning; the method still returns
                // it.
                if (String.IsNullOrEmpty(sRetVal))
                {
                    fireLog("Warning: Empty result.");
                }
                return sRetVal;
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing RequestData(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Takes input such as "apigroup=12,apisecret=abc". Missing keys default to an empty
        /// string, and keys other than apigroup and apisecret are ignored. A null aSettings throws
        /// on Split, which the catch turns into a log line.
        /// </summary>
        public override void SetSettings(string aSettings)
        {
            fireLog("SetSettings");
            try
            {
                Dictionary<string, string> d = new Dictionary<string, string>();
                // A comma inside a value starts a new entry. A trailing comma, as in
                // "apigroup=12,", yields an empty entry with no '=', which fails the whole call.
                foreach (var s in aSettings.Split(','))
                {
                    // Each entry must contain '='; one without it throws IndexOutOfRange, and a
                    // repeated key throws on Add. The entry is split at its first '=', so
                    // "apisecret=a=b" stores "a=b". Any throw lands in the catch below and leaves
                    // JsonSettings unchanged.
                    string[] kv = s.Split(new char[] { '=' }, 2);
                    d.Add(kv[0], kv[1]);
                }

                string apiGroup = string.Empty;
                string apiSecret = string.Empty;
                if (d.ContainsKey("apigroup"))
                    apiGroup = d["apigroup"];
                if (d.ContainsKey("apisecret"))
                    apiSecret = d["apisecret"];
                // A non-empty secret is shown as *** here, so the log does not carry its value.
                fireLog("apigroup=" + apiGroup + ", apisecret=" + (String.IsNullOrEmpty(apiSecret) ? string.Empty : "***"));

                BravaLor.Datasources.Teamleader.TeamleaderSettings set = new BravaLor.Datasources.Teamleader.TeamleaderSettings()
                {
                    ApiGroup = apiGroup,
                    ApiSecret = apiSecret
                };
                // JsonSettings is only replaced here, after every entry has parsed. Later calls
                // build their datasource from this string.
                JsonSettings = JsonConvert.SerializeObject(set);
                // This second object exists only for the log line; the stored JSON keeps the real
                // secret.
                fireLog("json: " + JsonConvert.SerializeObject(new BravaLor.Datasources.Teamleader.TeamleaderSettings() { ApiGroup = apiGroup, ApiSecret = "***" }));
            }
            catch (Exception)
            {
                fireLog("SetSettings failed, invalid settings");
            }
        }

        /// <summary>
        /// Returns an empty string when the datasource test succeeds, otherwise one of the three
        /// message constants. The catch clauses are tried in order, so the not-authorized handler
        /// wins whenever it matches.
        /// </summary>
        public override string Test()
        {
            string retVal = string.Empty;
            try
            {
                fireLog("Test");
                BravaLor.Datasources.Teamleader.TeamleaderDatasource ds = new BravaLor.Datasources.Teamleader.TeamleaderDatasource(JsonSettings);
                ds.OnLog += new BravaLor.Datasources.Datasource.DatasourceLogEventHandler(datasource_OnLog);
                // Success is signalled only by this call returning without an exception. No
                // progress handler is attached for the test.
                ds.Test();
            }
            catch (BravaLor.Datasources.Exceptions.DatasourceNotAuthorizedException nae)
            {
                fireLog("DatasourceNotAuthorizedException while processing Test(): " + nae.Message);
                retVal = MessageDatasourceNotAuthorizedException;

            }
            catch (BravaLor.Datasources.Exceptions.DatasourceException de)
            {
                fireLog("DatasourceException while processing Test(): " + de.Message);
                retVal = MessageDatasourceException;
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing Test(): " + ex.Message);
                retVal = MessageException;
            }

            return retVal;
        }
    }
}
