/*
 * Abstract wrapper exposing export, preview request, settings and test calls to a COM client as
 * plain strings and booleans. Its datasource_OnProgress and datasource_OnLog handlers match the
 * Datasource event signatures and turn those events into this class's simpler OnProgress and OnLog
 * events.
 */
using System;
using System.Linq;
using BravaLor.Datasources.Support;


namespace BravaLor.Datasources.DelphiComDll
{
    /// <summary>
    /// Provides a wrapper to use from within Delphi to access the functions provided by a Datasource
    /// </summary>
    public abstract class DatasourceDelphiComDll : Interface.IDatasourceDelphiComDll
    {
        public delegate void DatasourceDelphiComDllProgressEventHandler(int ExportIndex, int RecordCount);

        public event DatasourceDelphiComDllProgressEventHandler OnProgress;


        public delegate void DatasourceDelphiComDllLogEventHandler(String Log);

        public event DatasourceDelphiComDllLogEventHandler OnLog;

        protected string JsonSettings;

        public abstract bool ExportData(string aFileName);
        public abstract string RequestData(int aCount);
        public abstract void SetSettings(string aSettings);
        public abstract string Test();


        /// <summary>
        /// Progress becomes ExportIndex and Target becomes RecordCount; a null Target is passed as
        /// -1.
        /// </summary>
        protected void datasource_OnProgress(string Info, int Progress, int? Target)
        {
            if (Target == null)
            {
                fireProgress(Progress, -1);
                return;
            }

            fireProgress(Progress, Target.Value);
        }
        protected void datasource_OnLog(LogLevel Level, string LogMessage)
        {
            // The level name is put in brackets before the text, for example "[Info]: message".
            fireLog("[" + Level.ToString() + "]: " + LogMessage);
        }

        protected void fireProgress(int ExportIndex, int RecordCount)
        {
            if (OnProgress != null)
            {
                OnProgress(ExportIndex, RecordCount);
            }
        }

        protected void fireLog(String Log)
        {
            if (OnLog != null)
            {
                // Prefixes the local current time, formatted by the current culture.
                OnLog(DateTime.Now.ToString() + ": " + Log);
            }
        }

    }

}
