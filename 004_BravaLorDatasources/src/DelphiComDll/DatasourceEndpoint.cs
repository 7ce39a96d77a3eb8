/*
 * Base for endpoints that hand out number replication records in portions.
 * GetNextNumberReplicationData first calls the subclass's ReadNextNumberReplicationData, then
 * takes up to the requested count from the front of UnprocessedRecords; HasNext turns false once
 * that buffer is empty and ExportCompleted is set. Failures other than
 * DatasourceNotAuthorizedException surface as DatasourceEndpointException. Subclasses can keep
 * JSON delta files in a per-user folder that expire after a week, and DelphiSupport holds the
 * quoting used for record comma text.
 */
using BravaLor.Datasources.DelphiComDll.Exceptions;
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.DelphiComDll.Support;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BravaLor.Datasources.DelphiComDll
{
    public abstract class DatasourceEndpoint : IDatasourceEndpoint
    {
        public delegate void EndpointLogEventHandler(LogLevel Level, string LogMessage);

        public event EndpointLogEventHandler OnLog = null;
        public delegate void EndpointProgressEventHandler(string Info, int Progress, int Target);
        public event EndpointProgressEventHandler OnProgress = null;
        private LogLevel logLevel = LogLevel.Info;
        public LogLevel LogLevel
        {
            get
            {
                return this.logLevel;
            }
            set
            {
                this.logLevel = value;
            }
        }
        /// <summary>
        /// Starts true; only processNumberReplicationData clears it and nothing here sets it back,
        /// so an instance can be drained only once.
        /// </summary>
        private bool hasNext = true;
        public bool HasNext
        {
            get
            {
                return hasNext;
            }
            private set
            {
                hasNext = value;
            }
        }

        //
        // IDatasourceEndpoint methods
        //

        public IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion)
        {
            // The read step runs on every call before the buffer is consumed, so a read that adds
            // nothing while UnprocessedRecords is empty makes processing throw "No records to
            // process".
            try
            {
                fireLog(LogLevel.Debug, "Get next number replication data, portion size: " + Portion);
                ReadNextNumberReplicationData(Portion);
                return processNumberReplicationData(Portion);
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DatasourceEndpointException("Exception in GetNextNumberReplicationData(): " + e.Message);
            }
        }
        public IEnumerable<string> GetNextJsonReplicationData(int Portion)
        {
            fireLog(LogLevel.Debug, "Get next json replication data, portion size: " + Portion);
            throw new NotImplementedException();
        }
        /// <summary>
        /// Returns whatever TestData returns, null included; exceptions are wrapped as in
        /// GetNextNumberReplicationData.
        /// </summary>
        public int? Test()
        {
            try
            {
                fireLog(LogLevel.Debug, "Test endpoint");
                return TestData();
            }
            catch (DatasourceNotAuthorizedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DatasourceEndpointException("Exception in Test(): " + e.Message);
            }
        }

        protected abstract void ReadNextNumberReplicationData(int Portion);
        protected abstract void ReadNextJsonReplicationData(int Portion);
        protected abstract int? TestData();

        /// <summary>
        /// Set by subclasses; HasNext only drops once this is true and the buffer is empty.
        /// </summary>
        private bool exportCompleted = false;
        protected bool ExportCompleted
        {
            get
            {
                return exportCompleted;
            }

            set
            {
                exportCompleted = value;
            }
        }

        /// <summary>
        /// Filled by subclasses and consumed from the front in portion-sized slices; the setter
        /// lets a subclass replace the whole buffer.
        /// </summary>
        private List<NumberReplicationDataRecord> unprocessedRecords = new List<NumberReplicationDataRecord>();
        protected List<NumberReplicationDataRecord> UnprocessedRecords
        {
            get
            {
                return unprocessedRecords;
            }

            set
            {
                unprocessedRecords = value;
            }
        }

        protected void fireProgress(String info, int progress, int target)
        {
            if (this.OnProgress != null)
            {
                OnProgress(info, progress, target);
            }
            // A trace entry follows each report when LogLevel reaches Trace, even with no progress
            // handler attached.
            if (this.LogLevel >= LogLevel.Trace)
            {
                fireLog(LogLevel.Trace, "Fired Progress info: \"" + info + "\", progress:" + progress + ",  target:" + target);
            }
        }
        protected void fireLog(LogLevel level, String message)
        {
            if (this.OnLog != null && this.LogLevel >= level)
            {
                this.OnLog(level, this.GetType().Name + "> " + message);
            }
        }
        /// <summary>
        /// Returns null when the file is missing, or when it was last written more than seven days
        /// before now, in which case it is also deleted; otherwise it returns the UTF-8 text with
        /// its write time. Example: a file written eight days ago is removed, one written six days
        /// ago is read.
        /// </summary>
        protected DeltaData ReadFromDeltaFile(string FileName)
        {
            try
            {
                string fullFileName = Path.Combine(deltaFolder, FileName);
                if (File.Exists(fullFileName))
                {
                    DateTime lastUpdated = File.GetLastWriteTime(fullFileName);
                    DateTime weekOldDate = DateTime.Now.AddDays(-7);
                    fireLog(LogLevel.Info, "Delta file \"" + fullFileName + "\" updated on: " + lastUpdated);
                    if (lastUpdated < weekOldDate)
                    {
                        fireLog(LogLevel.Info, "File older than one week: delete file.");
                        File.Delete(fullFileName);
                        return null;
                    }
                    else
                    {
                        fireLog(LogLevel.Info, "Read from file \"" + fullFileName + "\"");
                        return new DeltaData() { Json = File.ReadAllText(fullFileName, Encoding.UTF8), LastUpdated = lastUpdated };
                    }
                }
                else
                {
                    fireLog(LogLevel.Info, "Delta file \"" + fullFileName + "\" not found.");
                    return null;
                }
            }
            catch (Exception e)
            {
                throw new DatasourceEndpointException("Exception in ReadFromDeltaFile() message=" + e.Message);
            }
        }

        /// <summary>
        /// Serialises data with Json.NET and overwrites the file as UTF-8. The folder is only
        /// checked, and created if absent, when the file does not exist yet.
        /// </summary>
        protected void WriteToDeltaFile(string FileName, IEnumerable data)
        {
            try
            {
                string fullFileName = Path.Combine(deltaFolder, FileName);
                fireLog(LogLevel.Info, "Write to Delta file \"" + fullFileName + "\"");
                if (!File.Exists(fullFileName))
                {
                    fireLog(LogLevel.Info, "Delta file \"" + fullFileName + "\" not found.");
                    if (!Directory.Exists(deltaFolder))
                    {
                        fireLog(LogLevel.Info, "Create Delta folder \"" + deltaFolder + "\".");
                        Directory.CreateDirectory(deltaFolder);
                        fireLog(LogLevel.Info, "Delta folder \"" + deltaFolder + "\" created.");
                    }
                }
                string serializedData = JsonConvert.SerializeObject(data);
                File.WriteAllText(fullFileName, serializedData, Encoding.UTF8);
                fireLog(LogLevel.Info, "Succesfully written data to Delta file.");
            }
            catch (Exception e)
            {
                throw new DatasourceEndpointException("Exception in WriteToDeltaFile() message=" + e.Message);
            }
        }
        /// <summary>
        /// Per-user folder under local application data, shared by all endpoint subclasses; the
        /// file names passed in are combined with it.
        /// </summary>
        private string deltaFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Datasource Delta");
        /// <summary>
        /// Raw JSON text plus the file's last write time; parsing is left to the caller.
        /// </summary>
        protected class DeltaData
        {
            public string Json
            {
                get;
                set;
            }
            public DateTime LastUpdated
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Takes min(Portion, buffered) records from the front of the buffer. Example: 1200
        /// buffered with Portion 500 returns 500 and leaves 700; 300 buffered returns all 300 and,
        /// if ExportCompleted is set, ends HasNext. An empty buffer throws, and every exception is
        /// rewrapped as DatasourceEndpointException.
        /// </summary>
        private List<NumberReplicationDataRecord> processNumberReplicationData(int Portion)
        {
            try
            {
                int unprocessed = UnprocessedRecords.Count();
                if (unprocessed > 0)
                {
                    int targetCount = Portion;
                    if (unprocessed < Portion)
                    {
                        targetCount = unprocessed;
                    }
                    fireLog(LogLevel.Info, "Processing..");
                    fireLog(LogLevel.Debug, "Unprocessed records: " + unprocessed + ", process:" + targetCount);
                    List<NumberReplicationDataRecord> result = unprocessedRecords.GetRange(0, targetCount);
                    UnprocessedRecords.RemoveRange(0, targetCount);
                    unprocessed = UnprocessedRecords.Count();
                    System.GC.Collect();
                    fireLog(LogLevel.Debug, "Records left unprocessed: " + unprocessed);
                    if (unprocessed == 0 && ExportCompleted)
                    {
                        fireLog(LogLevel.Trace, "Replication completed and no more unprocessed records.");
                        hasNext = false;
                    }
                    return result;
                }
                else
                {
                    throw new DatasourceEndpointException("No records to process.");
                }
            }
            catch (Exception e)
            {
                throw new DatasourceEndpointException("Exception occurred in ProcessRecords()", e);
            }
        }
    }
    /// <summary>
    /// Same quoting as Datasource.listToCommaText, kept static so records can serialise themselves
    /// without a datasource.
    /// </summary>
    public static class DelphiSupport
    {
        public static string listToCommaText(IEnumerable<string> record)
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
