/*
 * Pulls number replication records from a list of endpoints in fixed-size portions and turns them
 * into quoted comma text, either as one preview string or as a file written portion by portion.
 * getNextNumberReplicationDataRecordSet does the core work: it clears one shared record set,
 * drains the endpoints in list order until the portion is full, and updates HasNext, which
 * DelphiComDllToFile loops on. Endpoint log events are routed through this object's fireLog, so
 * they obey its LogLevel and carry the endpoint's type-name prefix plus this class's own.
 * Subclasses supply the endpoints through the protected Endpoints list and can read the raw JSON
 * settings given to the constructor.
 */
using BravaLor.Datasources.DelphiComDll.Exceptions;
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.DelphiComDll.Support;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BravaLor.Datasources.DelphiComDll
{
    public abstract class Datasource : IDatasource
    {
        /// <summary>
        /// Default verbosity; it is copied onto each endpoint before every test or fetch, so a
        /// change takes effect on the next call.
        /// </summary>
        private LogLevel loglevel = LogLevel.Info;
        public LogLevel LogLevel
        {
            get
            {
                return loglevel;
            }
            set
            {
                loglevel = value;
            }
        }
        public delegate void DatasourceLogEventHandler(LogLevel Level, string LogMessage);
        /// <summary>
        /// Raised only when the message level is at or below LogLevel in enum order.
        /// </summary>
        public event DatasourceLogEventHandler OnLog = null;
        public delegate void DatasourceProgressEventHandler(string Info, int Progress, int? Target);
        /// <summary>
        /// Target is nullable in the delegate, but fireProgress takes an int; DelphiComDllToFile
        /// passes -1 because the total is not known in advance.
        /// </summary>
        public event DatasourceProgressEventHandler OnProgress = null;
        /// <summary>
        /// Filled by subclasses; the list order decides which endpoint is drained first when a
        /// portion is built.
        /// </summary>
        private List<DatasourceEndpoint> endpoints = new List<DatasourceEndpoint>();
        protected List<DatasourceEndpoint> Endpoints
        {
            get
            {
                return endpoints;
            }
        }
        /// <summary>
        /// Starts true so the first DelphiComDllToFile loop runs at least once; in this class only
        /// getNextNumberReplicationDataRecordSet changes it.
        /// </summary>
        private bool hasNext = true;
        public bool HasNext
        {
            get
            {
                return hasNext;
            }
            protected set
            {
                hasNext = value;
            }
        }

        /// <summary>
        /// One set is reused for every portion: each fetch clears its Records, so a set returned
        /// earlier is emptied and refilled by the next fetch.
        /// </summary>
        private NumberReplicationDataRecordSet recordset = new NumberReplicationDataRecordSet();
        readonly string jsonSettings;
        protected string Settings
        {
            get
            {
                return jsonSettings;
            }
        }
        /// <summary>
        /// The settings are stored unparsed.
        /// </summary>
        public Datasource(string JsonSettings)
        {
            jsonSettings = JsonSettings;
        }
        protected void datasourceEndpointOnProgress(string Info, int Progress, int Target)
        {
            fireProgress(Info, Progress, Target);
        }
        protected void datasourceEndpointOnLog(LogLevel Level, string LogMessage)
        {
            fireLog(Level, LogMessage);
        }
        protected void fireProgress(string info, int progress, int target)
        {
            if (this.OnProgress != null)
            {
                OnProgress(info, progress, target);
            }
            // A trace entry is written for each progress report when LogLevel reaches Trace,
            // whether or not a progress handler is attached.
            if (this.LogLevel >= LogLevel.Trace)
            {
                fireLog(LogLevel.Trace, "Progress");
            }
        }
        protected void fireLog(LogLevel level, String message)
        {
            if (this.OnLog != null && this.LogLevel >= level)
            {
                // The sender's runtime type name and "> " are prefixed, so endpoint messages
                // arrive with two prefixes.
                this.OnLog(level, this.GetType().Name + "> " + message);
            }
        }
        public void Test()
        {
            fireLog(LogLevel.Info, "Datasource Test()");
            testDatasource();
        }
        /// <summary>
        /// Fetches one portion of at most Count records and returns a single comma text whose
        /// entries are whole lines: column names, column type characters, then one line per record.
        /// Each line is quoted again, so its quotes double: the line "1","a" becomes """1"",""a""".
        /// </summary>
        public virtual string DelphiComDllPreview(int Count)
        {
            NumberReplicationDataRecordSet recordSet = getNextNumberReplicationDataRecordSet(Count);
            List<string> result = new List<string>();
            if (recordSet != null)
            {
                result.AddRange(serializePreviewColumnsToCommaTextString(recordSet.Columns));
                foreach (NumberReplicationDataRecord record in recordSet.Records)
                {
                    result.Add(record.AsCommaText());
                }
            }
            return listToCommaText(result);
        }
        /// <summary>
        /// Writes the column-name header once, then appends portions of 500 until HasNext turns
        /// false, reporting a running total as progress. WriteAllLines overwrites an existing file
        /// on the first portion only. With no endpoints the loop still runs once, leaving just the
        /// header; a second call on the same instance writes nothing but still returns true.
        /// </summary>
        public virtual bool DelphiComDllToFile(String FileName)
        {
            try
            {
                int count = 0;
                bool firstPortion = true;
                while (HasNext)
                {
                    var recordSet = getNextNumberReplicationDataRecordSet(500);
                    if (firstPortion)
                    {
                        System.IO.File.WriteAllLines(FileName, serializeExportColumnsToCommaTextString(recordSet.Columns));
                        firstPortion = false;
                    }
                    List<string> records = new List<string>();
                    foreach (NumberReplicationDataRecord record in recordSet.Records)
                    {
                        records.Add(record.AsCommaText());
                    }
                    System.IO.File.AppendAllLines(FileName, records);
                    // After portions of 500 and 120 records the reported progress is 500, then
                    // 620.
                    count = count + recordSet.Records.Count();
                    fireProgress("NumberReplicationDataRecords added", count, -1);
                }
                fireLog(LogLevel.Info, "Created file: \"" + FileName + "\"");
                return true;
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (DatasourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Datasource exceptions above pass through unwrapped; only other failures, such as
                // file I/O errors, are logged here and wrapped.
                fireLog(LogLevel.Error, "Create file: \"" + FileName + "\" failed, Exception: " + e.Message);
                throw new DatasourceException("Exception while executing DelphiComDllToFile(): ", e);
            }
        }
        /// <summary>
        /// Virtual so a subclass can supply its own set; if it returns null, every fetch throws.
        /// </summary>
        protected virtual NumberReplicationDataRecordSet RecordSet
        {
            get
            {
                return this.recordset;
            }
        }
        /// <summary>
        /// Tests each endpoint in order after giving it this LogLevel and routing its log events
        /// here. A DatasourceEndpointException from one endpoint is logged and the rest are still
        /// tested; other failures stop the loop and are wrapped as DatasourceException, except
        /// DatasourceNotAuthorizedException, which propagates unchanged.
        /// </summary>
        protected void testDatasource()
        {
            try
            {
                fireLog(LogLevel.Debug, "testDatasource()");
                foreach (DatasourceEndpoint endpoint in Endpoints)
                {
                    try
                    {
                        endpoint.LogLevel = this.LogLevel;
                        // Removing before adding keeps exactly one subscription when the same
                        // endpoint is tested or read repeatedly, so each log line is reported
                        // once.
                        endpoint.OnLog -= datasourceEndpointOnLog;
                        endpoint.OnLog += datasourceEndpointOnLog;
                        endpoint.Test();
                    }
                    catch (DatasourceEndpointException e)
                    {
                        fireLog(LogLevel.Error, "Exception in endpoint: " + endpoint.ToString() + ", Message: " + e.Message);
                    }
                }
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (DatasourceEndpointException e)
            {
                throw new DatasourceException("DatasourceEndpointException: \"" + e.Message + "\"", e);
            }
            catch (Exception e)
            {
                fireLog(LogLevel.Error, "Exception while executing testDatasource(): \"" + e.Message + "\"");
                throw new DatasourceException("Exception: \"" + e.Message + "\"", e);
            }
        }
        /// <summary>
        /// Fills RecordSet with up to Portion records by draining endpoints in list order, asking
        /// each only for the shortfall. Example with Portion 500: the first endpoint yields 300 and
        /// runs out, the second is asked for 200 and still has more, so abort is set and HasNext
        /// stays true.
        /// </summary>
        protected NumberReplicationDataRecordSet getNextNumberReplicationDataRecordSet(int Portion)
        {
            fireLog(LogLevel.Debug, "getNextNumberReplicationDataRecordSet() Portion:" + Portion);
            if (RecordSet != null)
            {
                try
                {
                    RecordSet.Records.Clear();
                    // Once set, abort stays set for the remaining endpoints: their inner loops are
                    // skipped, but their HasNext is still checked below.
                    bool abort = false;
                    bool endpointsExhausted = true;
                    foreach (DatasourceEndpoint endpoint in endpoints)
                    {
                        endpoint.LogLevel = this.LogLevel;
                        endpoint.OnLog -= datasourceEndpointOnLog;
                        endpoint.OnLog += datasourceEndpointOnLog;
                        try
                        {
                            while (endpoint.HasNext && !abort)
                            {
                                var data = endpoint.GetNextNumberReplicationData(Portion - RecordSet.Records.Count());
                                RecordSet.Records.AddRange(data);
                                // The base endpoint returns at most the requested count, so the
                                // total reaches Portion exactly rather than passing it.
                                if (RecordSet.Records.Count() == Portion)
                                {
                                    abort = true;
                                }
                            }
                            // An endpoint that still has data, including one skipped after abort,
                            // marks the datasource as not exhausted.
                            if (endpoint.HasNext)
                            {
                                endpointsExhausted = false;
                            }
                        }
                        catch (DatasourceEndpointException e)
                        {
                            // A failing endpoint is logged and skipped; the HasNext check above is
                            // not reached for it, so it cannot keep the datasource's HasNext true.
                            fireLog(LogLevel.Error, "Exception in endpoint: " + endpoint.ToString() + ", Message: " + e.Message);
                        }
                    }
                    // With an empty endpoint list this sets HasNext false and returns an empty
                    // set.
                    HasNext = !endpointsExhausted;
                }
                catch (DatasourceNotAuthorizedException)
                {
                    throw;
                }
                catch (DatasourceEndpointException e)
                {
                    throw new DatasourceException("DatasourceEndpointException: \"" + e.Message + "\"", e);
                }
                catch (Exception e)
                {
                    fireLog(LogLevel.Error, "Exception while executing getNextNumberReplicationDataRecordSet(): \"" + e.Message + "\"");
                    throw new DatasourceException("Exception: \"" + e.Message + "\"", e);
                }
            }
            else
            {
                throw new DatasourceException("RecordSet property is undefined");
            }
            return RecordSet;
        }
        /// <summary>
        /// Builds two header lines: the column names and, in the same order, each FieldType cast to
        /// a char.
        /// </summary>
        protected IEnumerable<string> serializePreviewColumnsToCommaTextString(IEnumerable<NumberReplicationDataColumn> columns)
        {
            List<string> result = new List<string>();
            List<string> fieldNames = new List<string>();
            List<string> fieldTypes = new List<string>();
            foreach (NumberReplicationDataColumn column in columns)
            {
                fieldNames.Add(column.ColumnName);
                fieldTypes.Add(((char)column.FieldType).ToString());
            }
            result.Add(listToCommaText(fieldNames));
            result.Add(listToCommaText(fieldTypes));
            return result;
        }
        protected IEnumerable<string> serializeExportColumnsToCommaTextString(IEnumerable<NumberReplicationDataColumn> columns)
        {
            List<string> result = new List<string>();
            List<string> fieldNames = new List<string>();
            foreach (NumberReplicationDataColumn column in columns)
            {
                fieldNames.Add(column.ColumnName);
            }
            result.Add(listToCommaText(fieldNames));
            return result;
        }
        /// <summary>
        /// Wraps every value in double quotes, doubling quotes inside it, and joins with commas;
        /// null becomes an empty quoted field. Example: a, b"c and null give "a","b""c","". An
        /// empty input yields an empty string.
        /// </summary>
        protected string listToCommaText(IEnumerable<string> record)
        {
            List<string> result = new List<string>();
            foreach (var data in record)
            {
                if (data != null)
                {
                    result.Add("\"" + data.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    result.Add("\"\"");
                }
            }
            return String.Join(",", result);
        }
    }
}
