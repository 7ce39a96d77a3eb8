/*
 * Exposes the Highrise datasource to COM clients as a registered class with log and progress
 * events. SetSettings turns a comma-separated key=value string into the JSON settings that every
 * other call uses. Each ExportData, RequestData and Test call builds a new HighriseApiDatasource
 * from those settings and forwards its log and progress events. Failures are caught and turned
 * into return values (false, null or a message string) instead of crossing the COM boundary as
 * exceptions.
 */
using System;
using System.Collections.Generic;

using BravaLor.Datasources;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Interface;
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.Highrise.Endpoints;
using BravaLor.Datasources.Support;
using Highrise = BravaLor.Datasources.Highrise;

using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace HighriseDatasourceDll
{
    /// <summary>
    /// The fixed Guid and ProgId let COM clients create the class, ComSourceInterfaces publishes
    /// the event interface, and ClassInterfaceType.None exposes members only through the
    /// implemented interfaces.
    /// </summary>
    [ComVisible(true)]
    [Guid("DE69410D-BC18-4E7A-8258-BC96DE7AE7B7")]
    [ProgId("HighriseDatasource")]
    [ComSourceInterfaces(typeof(IDatasourceDelphiComDllEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    public class HighriseDatasourceDelphiComDll : DatasourceDelphiComDll, IDatasourceDelphiComDll
    {
        /// <summary>
        /// Writes all records to the named file; returns false when the export reports failure or
        /// when any exception is thrown.
        /// </summary>
        public override bool ExportData(string aFileName)
        {
            try
            {
                this.fireLog("Start ExportData");

                bool result;

                // A new datasource per call means paging always starts at the beginning of both
                // feeds.
                var datasource = new Highrise.HighriseApiDatasource(this.JsonSettings);
                datasource.OnLog += new Datasource.DatasourceLogEventHandler(datasource_OnLog);
                datasource.OnProgress += new Datasource.DatasourceProgressEventHandler(datasource_OnProgress);

                this.fireLog("Get Export to file: \"" + aFileName + "\"");
                // Progress events are forwarded here, unlike in Test.
                result = datasource.DelphiComDllToFile(aFileName);

                if (!result) { this.fireLog("Failed to export data to file: \"" + aFileName + "\"."); }

                return result;
            }
            catch (Exception ex)
            {
                this.fireLog("Exception while processing ExportData(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns a preview string of up to aCount records, or null after an exception, which is
        /// only logged.
        /// </summary>
        public override string RequestData(int aCount)
        {
            try
            {
                this.fireLog("Start RequestData");

                string result;

                var datasource = new Highrise.HighriseApiDatasource(this.JsonSettings);
                datasource.OnLog += new Datasource.DatasourceLogEventHandler(datasource_OnLog);
                datasource.OnProgress += new Datasource.DatasourceProgressEventHandler(datasource_OnProgress);

                this.fireLog("Get Preview.");
                result = datasource.DelphiComDllPreview(aCount);

                if (string.IsNullOrEmpty(result))
                {
                    this.fireLog("Warning: Empty result.");
                }
                return result;
            }
            catch (Exception ex)
            {
                this.fireLog("Exception while processing RequestData(): " + ex.Message);
                return null;
            }
        }

        public override void SetSettings(string aSettings)
        {
            this.fireLog("SetSettings");

            try
            {
                // split settings into key=value pairs separated by comma
                Dictionary<string, string> keyValues = new Dictionary<string, string>();
                // Pairs are split on every comma, so a value containing a comma is cut at that
                // comma.
                foreach (string keyValue in aSettings.Split(','))
                {
                    // Only the text between the first and second '=' is kept as the value. A pair
                    // without '=', or a repeated key, throws; the catch below logs it and
                    // JsonSettings keeps its earlier value.
                    keyValues.Add(keyValue.Split('=')[0], keyValue.Split('=')[1]);
                }

                // use the needed: "token", "uri"
                string token = string.Empty;
                string uri = string.Empty;

                // Keys match case-sensitively, and an absent key leaves an empty string.
                if (keyValues.ContainsKey("token"))
                {
                    token = keyValues["token"];
                }
                if (keyValues.ContainsKey("uri"))
                {
                    uri = keyValues["uri"];
                }

                // The token is masked as *** in the log and only its presence is shown.
                this.fireLog("token=" + (string.IsNullOrEmpty(token) ? "<empty>" : "***") + ", uri=" + uri);

                // generate json conform settings
                Highrise.HighriseApiSettings settings = new Highrise.HighriseApiSettings
                {
                    Token = token,
                    Uri = uri
                };

                this.JsonSettings = JsonConvert.SerializeObject(settings);
                this.fireLog("json settings created");

            }
            catch (Exception)
            {
                this.fireLog("SetSettings failed, invalid settings");
            }
        }

        /// <summary>
        /// Returns an empty string when the connection test succeeds, otherwise a user-facing
        /// message chosen by the kind of exception caught.
        /// </summary>
        public override string Test()
        {
            string result = String.Empty;
            try
            {
                this.fireLog("Test");

                var datasource = new Highrise.HighriseApiDatasource(this.JsonSettings);
                datasource.OnLog += new Datasource.DatasourceLogEventHandler(datasource_OnLog);

                datasource.Test();
            }
            catch (DatasourceNotAuthorizedException ex)
            {
                fireLog("DatasourceNotAuthorizedException while processing Test(): " + ex.Message);
                result = "Failed to connect. Please check the API token and the correct uri in format https://xxxxxxx.highrisehq.com";
            }
            catch (DatasourceException ex)
            {
                fireLog("DatasourceException while processing Test(): " + ex.Message);
                result = "A problem occured in the Highrise API datasource. Please re-install or update the software.";
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing Test(): " + ex.Message);
                result = "An unexpected error occured while connecting to Highrise API. Please re-install or update the software.";
            }
            return result;
        }

    }
}
