/*
 * Base class for data sources that hand out phone-number records in portions and turn them into
 * quoted comma text, either as a preview string or as an export file. Derived classes supply
 * testDatasource, HasNext and getNextNumberReplicationDataRecordSet, and the export loop keeps
 * requesting portions while HasNext is true. Log and progress messages pass through fireLog and
 * fireProgress, which filter by LogLevel before raising OnLog and OnProgress. These include the
 * class's own messages and, through the datasourceEndpoint handlers, messages from endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.Interface;
using System.IO;
using BravaLor.Datasources.Support;



namespace BravaLor.Datasources
{
    /// <summary>
    /// Holds all necessary functionalities for a BravaLor Datasource
    /// </summary>
    public abstract class Datasource : Interface.IDatasource
    {
        /// <summary>
        /// Target is nullable, but every call from this class passes a plain int, -1 when the total
        /// is not known.
        /// </summary>
        public delegate void DatasourceProgressEventHandler(string Info, int Progress, int? Target);

        public event DatasourceProgressEventHandler OnProgress;


        public delegate void DatasourceLogEventHandler(Support.LogLevel Level, string LogMessage);

        public event DatasourceLogEventHandler OnLog;


        #region Properties

        /// <summary>
        /// Threshold for fireLog: a message is raised only when this value compares greater than or
        /// equal to the message level; Info by default.
        /// </summary>
        private Support.LogLevel _loglevel = Support.LogLevel.Info;

        /// <summary>
        /// Stored for derived classes; the base class never reads it.
        /// </summary>
        protected readonly string _jsonSettings;

        public Support.LogLevel LogLevel
        {
            get { return _loglevel; }
            set { _loglevel = value; }
        }
        #endregion

        public Datasource(string JsonSettings)
        {
            _jsonSettings = JsonSettings;
        }

        /// <summary>
        /// Test whether the Datasource is accessible.
        /// </summary>
        /// <remarks>Typically the dervived class checks for Credentilals</remarks>
        /// <exception cref="BravaLor.Datasources.Exceptions.DatasourceNotAuthorizedException">Is thrown when the provided credentials are invalid.</exception>
        public void Test()
        {

            fireLog(Support.LogLevel.Info, "Datasource Test()");
            // call derived class
            testDatasource();
        }

        protected abstract void testDatasource();

        protected abstract NumberReplicationDataRecordSet getNextNumberReplicationDataRecordSet(int Portion);

        public abstract bool HasNext { get; }

        /// <summary>
        /// Builds one string from a single portion of Count records: two header lines (names, then
        /// type characters), then one line per record. The lines are joined with listToCommaText
        /// again, so each line is quoted a second time. A line "a","b" becomes """a"",""b""". A
        /// null record set yields an empty string.
        /// </summary>
        public string DelphiComDllPreview(int Count)
        {
            var recordSet = getNextNumberReplicationDataRecordSet(Count);
            var lines = new List<string>();
            if (recordSet != null)
            {
                lines.AddRange(serializePreviewColumnsToCommaTextString(recordSet.Columns));

                foreach (var item in recordSet.Records)
                {
                    lines.Add(item.AsCommaText());
                }
            }


            return listToCommaText(lines);
        }

        /// <summary>
        /// Streams all portions into FileName and returns true. If HasNext is false from the start,
        /// no file is written, yet the success log and true still follow.
        /// </summary>
        public bool DelphiComDllToFile(string FileName)
        {
            try
            {
                var count = 0;
                var firstTime = true;

                while (HasNext)
                {

                    // Portion size is fixed at 100 records per call.
                    var nextRecordSet = getNextNumberReplicationDataRecordSet(100);
                    if (firstTime)
                    {
                        // The first portion overwrites any existing file with a single header line
                        // of column names (no type line, unlike the preview); later portions only
                        // append.
                        File.WriteAllLines(FileName, serializeExportColumnsToCommaTextString(nextRecordSet.Columns));
                        firstTime = false;
                    }

                    var list = new List<string>();

                    foreach (var item in nextRecordSet.Records)
                    {
                        list.Add(item.AsCommaText());
                    }

                    File.AppendAllLines(FileName, list);

                    count += nextRecordSet.Records.Count();
                    // Progress is the running record total, for example 100, 200, 250 after three
                    // portions. The target is -1 because the total is unknown.
                    fireProgress("Highrise API Records added", count, -1);
                }

                fireLog(Support.LogLevel.Info, "Created file: \"" + FileName + "\"");
                return true;
            }
            catch (Exceptions.DatasourceNotAuthorizedException)
            {
                // DatasourceNotAuthorizedException derives from Exception, not
                // DatasourceException, so it needs its own clause to pass through unwrapped.
                throw;
            }
            catch (Exceptions.DatasourceException)
            {
                throw;
            }
            catch (Exception exc)
            {
                fireLog(Support.LogLevel.Error, "Create file: \"" + FileName + "\" failed, Exception: " + exc.Message);
                // Any other failure is logged at Error level and rethrown as DatasourceException,
                // keeping the original as the inner exception.
                throw new Exceptions.DatasourceException("Exception while executing DelphiComDllToFile(): ", exc);

            }
        }

        /// <summary>
        /// Signature matches the endpoint's progress and log delegates, so these two can be
        /// subscribed to an endpoint's events. They re-raise them here, filtered by this LogLevel.
        /// </summary>
        protected void datasourceEndpointOnProgress(string Info, int Progress, int Target)
        {
            fireProgress(Info, Progress, Target);
        }

        protected void datasourceEndpointOnLog(Support.LogLevel Level, string LogMessage)
        {
            fireLog(Level, LogMessage);
        }

        protected void fireProgress(string info, int progress, int target)
        {
            if (OnProgress != null)
            {
                OnProgress(info, progress, target);
            }

            // At Trace level each progress event also logs the fixed text "Progress", without the
            // values.
            if (LogLevel >= Support.LogLevel.Trace)
            {
                fireLog(Support.LogLevel.Trace, "Progress");
            }
        }

        protected void fireLog(Support.LogLevel level, string message)
        {
            if (OnLog != null)
            {
                // Nothing is formatted or raised without a handler. Forwarded endpoint messages
                // get a second type-name prefix, such as "Derived> Endpoint> text".
                if (LogLevel >= level)
                {
                    OnLog(level, this.GetType().Name + "> " + message);
                }
            }
        }




        /// <summary>
        /// Returns two lines: quoted column names, then each column's field type as one character.
        /// </summary>
        IEnumerable<string> serializePreviewColumnsToCommaTextString(IEnumerable<NumberReplicationDataColumn> columns)
        {
            var stringLines = new List<string>();
            var FieldNames = new List<string>();
            var FieldTypes = new List<string>();

            foreach (var nextColumn in columns)
            {
                FieldNames.Add(nextColumn.ColumnName);
                // The enum's numeric value is cast straight to a char, so each type appears as a
                // single character.
                FieldTypes.Add(((char)nextColumn.FieldType).ToString());
            }

            stringLines.Add(listToCommaText(FieldNames));
            stringLines.Add(listToCommaText(FieldTypes));

            return stringLines;
        }

        IEnumerable<string> serializeExportColumnsToCommaTextString(IEnumerable<NumberReplicationDataColumn> columns)
        {
            var stringLines = new List<string>();
            var FieldNames = new List<string>();

            foreach (var nextColumn in columns)
            {
                FieldNames.Add(nextColumn.ColumnName);
            }

            stringLines.Add(listToCommaText(FieldNames));

            return stringLines;
        }

        /// <summary>
        /// Quotes every item and doubles inner quotes; null becomes "". For example, a, b"c and
        /// null give "a","b""c","".
        /// </summary>
        string listToCommaText(IEnumerable<string> record)
        {
            var stringList = new List<string>();
            foreach (var item in record)
            {
                if (item != null)
                {
                    stringList.Add("\"" + item.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    stringList.Add("\"\"");
                }
            }

            return string.Join(",", stringList);
        }
    }
}
