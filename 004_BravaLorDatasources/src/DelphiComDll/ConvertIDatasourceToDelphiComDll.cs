/*
 * Wraps a RUS2015 datasource behind the Delphi host's COM-style calls. SetSettings keeps a
 * settings string, which is handed unchanged to every later GetData or Replicate request. Test and
 * RequestData turn a bounded GetData into a message or into preview comma text. ExportData writes
 * the records of one synchronous Replicate into a file by listening to the datasource's events
 * only for that call. The datasource's own log and progress events are subscribed once, in the
 * constructor, and come out as OnLog and OnProgress.
 */
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.DelphiComDll.Support;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaLor.Datasources.DelphiComDll
{
    /// <summary>
    /// Offers a RUS2015 datasource to the Delphi host: SetSettings keeps the datasource's settings
    /// JSON, Test and RequestData run GetData, ExportData runs Replicate; the datasource's progress
    /// and log events come out as OnProgress and OnLog.
    /// </summary>
    public class ConvertIDatasourceToDelphiComDll : IDatasourceDelphiComDll
    {
        public delegate void DatasourceDelphiComDllProgressEventHandler(int ExportIndex, int RecordCount);

        public event DatasourceDelphiComDllProgressEventHandler OnProgress;

        public delegate void DatasourceDelphiComDllLogEventHandler(String Log);

        public event DatasourceDelphiComDllLogEventHandler OnLog;

        private readonly RUS2015.Interface.IDatasource datasource;
        private string settings;

        public ConvertIDatasourceToDelphiComDll(RUS2015.Interface.IDatasource Datasource)
        {
            datasource = Datasource;
            // Subscribed for the life of this wrapper, so every request's log and progress reach
            // the host.
            datasource.OnDatasourceLog += datasource_OnLog;
            datasource.OnDatasourceProgress += datasource_OnProgress;
        }

        public void SetSettings(string aSettings)
        {
            fireLog("SetSettings");
            settings = aSettings;
        }

        public string Test()
        {
            try
            {
                fireLog("Test");
                // Size 1 reads just enough to prove that the settings connect. The records
                // themselves are discarded.
                datasource.GetData(new DatasourceGetDataRequest() { JsonDatasourceSettings = settings, Size = 1 });
                return String.Empty;
            }
            catch (AuthorizationFailedException ex)
            {
                fireLog("AuthorizationFailedException while processing Test(): " + ex.Message);
                // A refused login gets a fixed message. Any other exception passes its own message
                // to the host. An empty string means success.
                return "Failed to connect: the credentials were refused. Please check the settings.";
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing Test(): " + ex.Message);
                return "Failed to connect: " + ex.Message;
            }
        }

        /// <summary>
        /// The preview form of Datasource.DelphiComDllPreview: names line, field-type line, then
        /// the records; null when it fails.
        /// </summary>
        public string RequestData(int aCount)
        {
            try
            {
                fireLog("Start RequestData");
                var result = datasource.GetData(new DatasourceGetDataRequest() { JsonDatasourceSettings = settings, Size = aCount });
                var recordSet = new NumberReplicationDataRecordSet();
                var lines = new List<string>();
                lines.Add(DelphiSupport.listToCommaText(recordSet.Columns.Select(c => c.ColumnName)));
                // Each column's FieldType cast to a char gives a one-letter type code per column.
                lines.Add(DelphiSupport.listToCommaText(recordSet.Columns.Select(c => ((char)c.FieldType).ToString())));
                lines.AddRange(result.Data.Select(r => toRecord(r).AsCommaText()));
                // The header lines and record lines are joined once more as comma text, so each
                // whole line becomes one element of the returned string.
                return DelphiSupport.listToCommaText(lines);
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing RequestData(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the header and every record as comma text, like Datasource.DelphiComDllToFile;
        /// true when the replication completed.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            bool completed = false;
            int count = 0;
            // Record hashes are written as they arrive. The request below passes no Hashes, so
            // every distinct record reaches the file. A record repeated within the run has the
            // same hash and is written once.
            EventHandler<DatasourceNewHashRecordsEventArgs> onRecords = (s, e) =>
            {
                File.AppendAllLines(aFileName, e.Records.Select(r => toRecord(r.Data).AsCommaText()));
                count += e.Records.Count();
                fireLog("Records added: " + count);
            };
            EventHandler<DatasourceReplicationCompletedEventArgs> onCompleted = (s, e) =>
            {
                // Replicate raises its events synchronously, so this flag is already set when
                // Replicate returns.
                completed = true;
                fireLog("Created file: \"" + aFileName + "\", records: " + e.TotalCount);
            };
            EventHandler<DatasourceReplicationFailedEventArgs> onFailed = (s, e) => fireLog("Export failed: " + e.UserFriendlyMessage);
            try
            {
                fireLog("Start ExportData: \"" + aFileName + "\"");
                // Overwrites any existing file with the header line. Records are only ever
                // appended after it.
                File.WriteAllLines(aFileName, new[] { DelphiSupport.listToCommaText(new NumberReplicationDataRecordSet().Columns.Select(c => c.ColumnName)) });
                datasource.OnDatasourceNewHashRecords += onRecords;
                datasource.OnDatasourceReplicationCompleted += onCompleted;
                datasource.OnDatasourceReplicationFailed += onFailed;
                // Replicate catches the datasource's exceptions itself, including a failed append
                // in onRecords, and reports them through onFailed. In that case completed stays
                // false and false is returned without reaching the catch below.
                datasource.Replicate(new DatasourceReplicateRequest() { JsonDatasourceSettings = settings, FullImport = true });
                return completed;
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing ExportData(): " + ex.Message);
                return false;
            }
            finally
            {
                // Detached in every case, so a later export never writes into this call's file.
                datasource.OnDatasourceNewHashRecords -= onRecords;
                datasource.OnDatasourceReplicationCompleted -= onCompleted;
                datasource.OnDatasourceReplicationFailed -= onFailed;
            }
        }

        /// <summary>
        /// Takes the five fixed fields from the record's properties of the same names.
        /// </summary>
        private static NumberReplicationDataRecord toRecord(object Data)
        {
            // A property missing from the record gives a null field rather than an error.
            JObject record = JObject.FromObject(Data);
            return new NumberReplicationDataRecord()
            {
                PhoneNumber = (string)record["PhoneNumber"],
                PhoneLabel = (string)record["PhoneLabel"],
                Identifier = (string)record["Identifier"],
                DisplayName = (string)record["DisplayName"],
                Type = (string)record["Type"]
            };
        }

        private void datasource_OnProgress(object sender, DatasourceProgressEventArgs e)
        {
            // A missing Progress becomes 0, and a missing Target becomes -1, which is the null
            // that Replicate sends when the total is not known.
            OnProgress?.Invoke(e.Progress ?? 0, e.Target ?? -1);
        }

        private void datasource_OnLog(object sender, DatasourceLogEventArgs e)
        {
            fireLog("[" + (LogLevel)e.Level + "]: " + e.Message);
        }

        protected void fireLog(String Log)
        {
            // Every host log line is prefixed with the local time in the current culture's format.
            // Nothing happens when the host has not subscribed.
            OnLog?.Invoke(DateTime.Now.ToString() + ": " + Log);
        }
    }
}
